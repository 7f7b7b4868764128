using System.Net.WebSockets;
using System.Text;
using System.Xml.Linq;

namespace TuneBitsApp;

/// <summary>
/// Live status of one speaker from its "gabbo" websocket on port 8080: every message's nowPlaying
/// and volume elements are raised as events, on a background thread. Started, it stays connected
/// until stopped, connecting again when the speaker drops it.
/// </summary>
public class SpeakerMonitor
{
    readonly string _ip;
    CancellationTokenSource? _cts;

    /// <summary>(standby, display text as DisplayFor gives it, stream location, track)</summary>
    public event Action<bool, string, string, string>? NowPlaying;
    public event Action<int>? Volume;

    public SpeakerMonitor(string ip) => _ip = ip;

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _ = Listen(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    async Task Listen(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var sock = new ClientWebSocket();
                sock.Options.AddSubProtocol("gabbo");
                await sock.ConnectAsync(new Uri($"ws://{_ip}:8080/"), ct);
                var buf = new byte[8192];
                var msg = new MemoryStream();
                while (true)
                {
                    var r = await sock.ReceiveAsync(buf, ct);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    Read(Encoding.UTF8.GetString(msg.ToArray()));
                    msg.SetLength(0);
                }
            }
            catch { }
            // Dropped or refused: wait a moment, then connect again.
            try { await Task.Delay(2000, ct); } catch { }
        }
    }

    void Read(string xml)
    {
        XDocument x;
        try { x = XDocument.Parse(xml); } catch { return; }
        var np = x.Descendants("nowPlaying").FirstOrDefault();
        if (np != null)
        {
            // Read as BoseService.GetState reads /now_playing: a missing source is off too.
            string src = (string?)np.Attribute("source") ?? "";
            bool standby = src.Equals("STANDBY", StringComparison.OrdinalIgnoreCase) || src == "";
            NowPlaying?.Invoke(standby, DisplayFor(np, src, standby),
                (string?)np.Element("ContentItem")?.Attribute("location") ?? "", (string?)np.Element("track") ?? "");
        }
        var act = x.Descendants("volume").FirstOrDefault()?.Element("actualvolume");
        if (act != null && int.TryParse(act.Value, out var n)) Volume?.Invoke(n);
    }

    // Sources that play no programme of their own get a state marker and a label, not a name.
    static readonly Dictionary<string, string> StateLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BLUETOOTH"] = "via Bluetooth",
        ["AUX"] = "via AUX-kabel",
    };

    /// <summary>
    /// "Standby" in standby; "\u0001" and a label for a source such as BLUETOOTH; else the
    /// programme's name: stationName, else ContentItem's itemName, else empty.
    /// </summary>
    public static string DisplayFor(XElement nowPlaying, string source, bool standby)
    {
        if (standby) return "Standby";
        if (StateLabels.TryGetValue(source, out var label)) return "\u0001" + label;
        return (string?)nowPlaying.Element("stationName")
               ?? (string?)nowPlaying.Element("ContentItem")?.Element("itemName")
               ?? "";
    }
}
