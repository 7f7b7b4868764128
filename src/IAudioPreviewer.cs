namespace TuneBitsApp;

/// <summary>
/// Plays a station's stream for a short listen before it is added. Started and Failed may be
/// raised on a platform thread.
/// </summary>
public interface IAudioPreviewer
{
    event EventHandler Started;
    event EventHandler<string> Failed;

    void Play(string streamUrl);

    void Stop();
}
