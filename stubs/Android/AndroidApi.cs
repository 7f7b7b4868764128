// Stand-in for the Android API on this machine: only the types and members that TuneBit calls
// (MainApplication, MainActivity, BoseService's SSDP lock and the preview's MediaPlayer), so the
// app compiles and runs on plain net10.0. The real ones come from the Android workload.
using System.Net.Http;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content
{
    public class Context
    {
        public const string WifiService = "wifi";

        public object? GetSystemService(string name) => name == WifiService ? new Net.Wifi.WifiManager() : null;
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
        SmallestScreenSize = 0x800, Density = 0x1000,
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.LaunchMode LaunchMode { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Content.Context
    {
        public Application(IntPtr handle, Runtime.JniHandleOwnership ownership) { }

        /// <summary>The running application, set when the phone creates it.</summary>
        public static Content.Context Context { get; internal set; } = new();

        public virtual void OnCreate() => Context = this;
    }

    public class Activity : Content.Context
    {
        protected virtual void OnCreate(OS.Bundle? savedInstanceState) { }

        internal void Create() => OnCreate(null);
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager
    {
        public MulticastLock CreateMulticastLock(string tag) => new();

        // Loopback needs no lock: holding it only marks the time the search runs.
        public class MulticastLock
        {
            public bool IsHeld { get; private set; }
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }
}

namespace Android.Media
{
    /// <summary>
    /// Reads the stream over HTTP as a phone's player would: Prepared once audio bytes arrive,
    /// Error when the request fails or is refused, reading on until stopped or released. Events
    /// come on a background thread.
    /// </summary>
    public class MediaPlayer
    {
        static readonly HttpClient Http = new();
        readonly CancellationTokenSource _cts = new();
        string _url = "";

        public event EventHandler? Prepared;
        public event EventHandler<ErrorEventArgs>? Error;

        public void SetDataSource(string path) => _url = path;

        public void PrepareAsync() => Task.Run(async () =>
        {
            try
            {
                using var resp = await Http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                resp.EnsureSuccessStatusCode();
                using var audio = await resp.Content.ReadAsStreamAsync(_cts.Token);
                var buf = new byte[4096];
                bool prepared = false;
                int n;
                while ((n = await audio.ReadAsync(buf, _cts.Token)) > 0)
                {
                    if (!prepared) { prepared = true; Prepared?.Invoke(this, EventArgs.Empty); }
                }
                if (!prepared) throw new IOException("no audio");
            }
            catch when (_cts.IsCancellationRequested) { }
            catch { Error?.Invoke(this, new ErrorEventArgs()); }
        });

        public void Start() { }

        public void Stop() => _cts.Cancel();

        public void Release() => _cts.Cancel();

        public class ErrorEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }
    }
}
