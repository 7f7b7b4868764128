using Android.Media;

namespace TuneBitsApp.Platforms.Android;

/// <summary>
/// The preview on Android's MediaPlayer: one player at a time, prepared asynchronously so the
/// UI never waits on the stream. Its events come on the player's thread.
/// </summary>
public class AudioPreviewer : IAudioPreviewer
{
    const string CantPlay = "Deze zender kan niet worden afgespeeld.";
    MediaPlayer? _player;

    public event EventHandler? Started;
    public event EventHandler<string>? Failed;

    public void Play(string streamUrl)
    {
        Stop();
        var player = new MediaPlayer();
        _player = player;
        // A player that was stopped or replaced in the meantime reports nothing.
        player.Prepared += (_, _) =>
        {
            if (_player != player) return;
            player.Start();
            Started?.Invoke(this, EventArgs.Empty);
        };
        player.Error += (_, e) =>
        {
            e.Handled = true;
            if (_player != player) return;
            Stop();
            Failed?.Invoke(this, CantPlay);
        };
        try
        {
            player.SetDataSource(streamUrl);
            player.PrepareAsync();
        }
        catch
        {
            Stop();
            Failed?.Invoke(this, CantPlay);
        }
    }

    public void Stop()
    {
        var player = _player;
        _player = null;
        if (player == null) return;
        // Stop throws while the player is still preparing; Release ends it in any state.
        try { player.Stop(); } catch { }
        player.Release();
    }
}
