// A plain stand-in of Bose SoundTouch speakers for running TuneBit here, written from the app's
// calls (BoseService, SpeakerMonitor, MainPage): the speakers' kept state, their zones, SSDP, and
// what the tests do "on the speaker itself".
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace SoundTouchStandIn;

/// <summary>One speaker as a test reads it. A zone member reports its master's stream; ZoneMaster
/// and ZoneMembers are the zone's MACs (null and empty outside a zone).</summary>
public record SpeakerState(string Name, string Ip, string DeviceId, int Volume, bool Standby,
                           string StreamUri, string Title, string? ZoneMaster, IReadOnlyList<string> ZoneMembers);

/// <summary>
/// N speakers, speaker i on 127.0.0.(i+2), each with the port-8090 API, the "gabbo" websocket on
/// 8080 and UPnP (description and AVTransport control) on 8091; SSDP for all on 127.0.0.1:1900.
/// Disposing releases every port.
/// </summary>
public sealed partial class Speakers : IAsyncDisposable, IDisposable
{
    const int ApiPort = 8090, SocketPort = 8080, UpnpPort = 8091;
    const string Upnp = "UPNP";

    readonly object _gate = new();
    readonly List<Speaker> _list = new();
    readonly List<WebApplication> _hosts = new();
    readonly CancellationTokenSource _stop = new();
    readonly UdpClient _ssdp = new(new IPEndPoint(IPAddress.Loopback, 1900));
    int _next;

    Speakers() => _ = Ssdp();

    /// <summary>One speaker per spec: "Name", or "Name:SOURCE" for one that is on at start on a
    /// source with no stream (e.g. BLUETOOTH).</summary>
    public static async Task<Speakers> Start(params string[] specs)
    {
        var speakers = new Speakers();
        try { foreach (var spec in specs) await speakers.Add(spec); }
        catch { await speakers.DisposeAsync(); throw; }
        return speakers;
    }

    /// <summary>One more speaker, e.g. one that comes on after the app's first scan.</summary>
    public async Task<SpeakerState> Add(string spec)
    {
        int i;
        lock (_gate) i = _next++;
        var colon = spec.LastIndexOf(':');
        var s = new Speaker(colon < 0 ? spec : spec[..colon], i, colon < 0 ? "" : spec[(colon + 1)..].ToUpperInvariant());
        var host = await Host(s);
        lock (_gate)
        {
            _hosts.Add(host);
            _list.Add(s);
            return Snapshot(s);
        }
    }

    public IReadOnlyList<SpeakerState> All
    {
        get { lock (_gate) return _list.Select(Snapshot).ToList(); }
    }

    public SpeakerState State(string name)
    {
        lock (_gate) return Snapshot(Find(name));
    }

    /// <summary>How many now-playing websockets are open on the speaker.</summary>
    public int Listeners(string name)
    {
        lock (_gate) return Find(name).Clients.Count;
    }

    // On the speaker itself, as its buttons or remote would.
    public void SetVolume(string name, int level) => Change(() => { Find(name).Volume = Math.Clamp(level, 0, 100); });

    public void Play(string name, string uri, string title) => Change(() => PlayStream(Find(name), uri, title));

    public void Standby(string name) => Change(() => GoStandby(Find(name)));

    // ---------------- state and zones (always under _gate) ----------------

    sealed class Speaker(string name, int index, string source)
    {
        public readonly string Name = name, Ip = $"127.0.0.{index + 2}";
        // A locally administered MAC, unique per index.
        public readonly string DeviceId = $"02B05E{index + 1:X6}";
        public int Volume = 30;
        public bool On = source != "", Playing = source != "", PowerPressed;
        // "" (never played anything), UPNP (the stream Uri with its Title), or a source with no stream.
        public string Source = source, Uri = "", Title = "";
        // Kept by SetAVTransportURI for the next Play.
        public string NextUri = "", NextTitle = "";
        public Speaker? ZoneMaster;
        public readonly List<ChannelWriter<string>> Clients = new();
    }

    Speaker Find(string name) => _list.FirstOrDefault(s => s.Name == name) ?? throw new ArgumentException("no speaker " + name);

    IEnumerable<Speaker> MembersOf(Speaker master) => _list.Where(s => s.ZoneMaster == master);

    SpeakerState Snapshot(Speaker s)
    {
        var p = s.ZoneMaster ?? s;
        var master = s.ZoneMaster ?? (MembersOf(s).Any() ? s : null);
        var stream = s.On && p.Source == Upnp;
        return new SpeakerState(s.Name, s.Ip, s.DeviceId, s.Volume, !s.On, stream ? p.Uri : "", stream ? p.Title : "",
                                master?.DeviceId, master == null ? [] : MembersOf(master).Select(m => m.DeviceId).ToList());
    }

    // Runs one change; each speaker whose now-playing or volume changed sends its update.
    T Change<T>(Func<T> act)
    {
        lock (_gate)
        {
            var before = _list.Select(s => (NowPlaying(s), s.Volume)).ToList();
            var result = act();
            for (int i = 0; i < before.Count; i++)
            {
                var s = _list[i];
                var np = NowPlaying(s);
                if (np != before[i].Item1) Push(s, $"<nowPlayingUpdated>{np}</nowPlayingUpdated>");
                if (s.Volume != before[i].Volume) Push(s, $"<volumeUpdated>{VolumeXml(s)}</volumeUpdated>");
            }
            return result;
        }
    }

    void Change(Action act) => Change(() => { act(); return 0; });

    // A member that leaves its zone goes on with what its master played.
    static void Detach(Speaker s)
    {
        if (s.ZoneMaster is not { } p) return;
        (s.Source, s.Uri, s.Title, s.Playing, s.ZoneMaster) = (p.Source, p.Uri, p.Title, p.Playing, null);
    }

    static void Drop(Speaker member)
    {
        Detach(member);
        member.On = false;
    }

    static void PlayStream(Speaker s, string uri, string title)
    {
        Detach(s);
        (s.On, s.Source, s.Uri, s.Title, s.Playing) = (true, Upnp, uri, title, true);
    }

    // A master takes its members with it and the zone ends; a member leaves its zone.
    void GoStandby(Speaker s)
    {
        foreach (var m in MembersOf(s).ToList()) Drop(m);
        Drop(s);
    }

    // The speaker joins master's zone, leaving any zone it was in (its own members go to standby).
    void Join(Speaker s, Speaker master)
    {
        foreach (var m in MembersOf(s).ToList()) Drop(m);
        (s.ZoneMaster, s.On) = (master, true);
    }

    // ---------------- hosting and SSDP ----------------

    async Task<WebApplication> Host(Speaker s)
    {
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Services.AddLogging().AddSingleton<IHostLifetime, NoLifetime>();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(k =>
        {
            foreach (var port in new[] { ApiPort, SocketPort, UpnpPort }) k.Listen(IPAddress.Parse(s.Ip), port);
        });
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(ctx => ctx.Connection.LocalPort switch
        {
            ApiPort => Api(s, ctx),
            SocketPort => Socket(s, ctx),
            _ => UpnpControl(s, ctx),
        });
        try { await app.StartAsync(); }
        catch { await app.DisposeAsync(); throw; }
        return app;
    }

    // On an M-SEARCH every speaker answers from its own address with its description's LOCATION.
    async Task Ssdp()
    {
        const string st = "urn:schemas-upnp-org:device:MediaRenderer:1";
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _ssdp.ReceiveAsync(_stop.Token); }
            catch (Exception) when (!_stop.IsCancellationRequested) { continue; }
            catch { return; }
            if (!Encoding.ASCII.GetString(r.Buffer).StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase)) continue;
            List<Speaker> all;
            lock (_gate) all = _list.ToList();
            foreach (var s in all)
            {
                var reply = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: http://{s.Ip}:{UpnpPort}/description.xml\r\n" +
                            $"ST: {st}\r\nUSN: uuid:{s.DeviceId}::{st}\r\n\r\n";
                try
                {
                    using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(s.Ip), 0));
                    await udp.SendAsync(Encoding.ASCII.GetBytes(reply), r.RemoteEndPoint);
                }
                catch { }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop.IsCancellationRequested) return;
        // Cancelling ends SSDP and every websocket; then each host closes its ports.
        _stop.Cancel();
        _ssdp.Dispose();
        List<WebApplication> hosts;
        lock (_gate) hosts = _hosts.ToList();
        await Task.WhenAll(hosts.Select(async app =>
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await app.StopAsync(timeout.Token);
            await app.DisposeAsync();
        }));
    }

    public void Dispose() => Task.Run(() => DisposeAsync().AsTask()).GetAwaiter().GetResult();

    // The hosts leave Ctrl+C and stopping to their owner.
    sealed class NoLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
