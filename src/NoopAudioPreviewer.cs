using System;

namespace TuneBitsApp;

/// <summary>
/// Non-Android dev/test stub: plays nothing; the UI degrades gracefully.
/// </summary>
public class NoopAudioPreviewer : IAudioPreviewer
{
    public event EventHandler Started;
    public event EventHandler<string> Failed;

    /// <summary>
    /// Failed is raised synchronously inside Play, so handlers must be attached before calling it.
    /// </summary>
    public void Play(string streamUrl)
    {
        // No audio backend off-device — surface it so the UI doesn't hang.
        Failed?.Invoke(this, "Voorbeluisteren is alleen beschikbaar op Android.");
    }

    /// <summary>
    /// Nothing is ever started, so there is nothing to stop.
    /// </summary>
    public void Stop() { }
}
