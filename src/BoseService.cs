/*
 * Discovers speakers on the local network and controls them. FindSpeakers sends an SSDP search for
 * media renderers and keeps one LOCATION URL per responding IP. It then probes each IP's port-8090
 * /info and the device description to build Speaker records that carry an AVTransport control URL.
 * Playback goes over UPnP SOAP (Stop, SetAVTransportURI, Play) to that URL, while power, volume
 * and zone changes POST XML to port 8090 through PostST. The status readers GET XML, catch every
 * failure and return default values, so callers get a result rather than an exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Android.Net.Wifi;

namespace TuneBitsApp;

/// <summary>
/// Bose SoundTouch discovery + control via the local port-8090 API (offline, LAN).
/// Live status for SpeakerMonitor + Nerd Stats.
/// </summary>
public static class BoseService
{
    /// <summary>
    /// Shared by all status, SOAP and POST calls. The 10-second timeout bounds how long an
    /// unreachable speaker can hold a call before the callers' catch blocks fall back to defaults.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // ---------------- discovery ----------------

    public static async Task<List<Speaker>> FindSpeakers()
    {
        // Ssdp returns a map keyed by IP, so a host that answered the search several times is
        // probed only once.
        var locations = await Ssdp();
        var result = new List<Speaker>();
        // A separate client with a 3-second timeout keeps dead hosts from stalling discovery; it
        // is disposed when the method returns.
        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        foreach (var (ip, location) in locations)
        {
            try
            {
                var info = XDocument.Parse(await probe.GetStringAsync($"http://{ip}:8090/info")).Root!;
                var name = (string?)info.Element("name") ?? "(unknown)";
                var type = (string?)info.Element("type") ?? "";
                var mac = (string?)info.Attribute("deviceID") ?? "";
                // A host whose /info lacks a type or a deviceID is dropped. A host that does not
                // serve /info at all throws and is dropped by the catch.
                if (type == "" || mac == "") continue;
                // Reads the device description at the SSDP LOCATION; devices with no AVTransport
                // service are skipped because Play needs that control URL.
                var control = AvControl(await probe.GetStringAsync(location), location);
                if (control == null) continue;
                result.Add(new Speaker(name, type, ip, mac, control));
            }
            catch { }
        }
        // The case-insensitive name sort gives a stable list order across scans, whatever order
        // the replies arrived in.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    // ---------------- SpeakerMonitor: one speaker -> live snapshot ----------------

    // now_playing + volume for the picker/monitor. Returns (on, displayState, sourceLocation, volume).
    public static async Task<(bool On, string State, string SourceLoc, int Volume)> GetState(string ip)
    {
        // If now_playing fails or has no nowPlaying element, the result keeps on = true with state
        // "Standby"; a volume of -1 means it could not be read.
        bool on = true;
        string state = "Standby";
        string srcLoc = "";
        int vol = -1;
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{ip}:8090/now_playing"));
            var np = x.Descendants("nowPlaying").FirstOrDefault();
            if (np != null)
            {
                string src = (string?)np.Attribute("source") ?? "";
                // A source of "STANDBY" in any letter case, or a missing source attribute, counts
                // as off.
                on = !(src.Equals("STANDBY", StringComparison.OrdinalIgnoreCase) || src == "");
                srcLoc = (string?)np.Element("ContentItem")?.Attribute("location") ?? "";
                state = SpeakerMonitor.DisplayFor(np, src, !on);
            }
        }
        catch { }
        // Kept in its own try block, so a failed volume read does not discard the now_playing
        // values already gathered, and the reverse also holds.
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{ip}:8090/volume"));
            var v = x.Descendants("volume").FirstOrDefault();
            // Takes the first child named actualvolume or actual, compared case-insensitively by
            // local name. For example,
            // <volume><targetvolume>30</targetvolume><actualvolume>25</actualvolume></volume>
            // yields 25.
            var act = v?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("actualvolume", StringComparison.OrdinalIgnoreCase) ||
                                                        e.Name.LocalName.Equals("actual", StringComparison.OrdinalIgnoreCase));
            if (act != null && int.TryParse(act.Value, out var n)) vol = n;
        }
        catch { }
        return (on, state, srcLoc, vol);
    }

    // ---------------- Nerd Stats: /info + /now_playing + WS alive ----------------

    public record NerdStats(string Source, string PlayStatus, string Location, string Track, string Artist,
                            string Firmware, string Model, string Module, bool WsAlive);

    /// <summary>
    /// Runs three independent probes, each with its own try block and "?" or empty defaults, so a
    /// speaker that answers only some of them still produces a complete record.
    /// </summary>
    public static async Task<NerdStats> GetNerdStats(Speaker sp)
    {
        string src = "?", play = "?", loc = "", track = "", artist = "";
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{sp.Ip}:8090/now_playing"));
            var np = x.Descendants("nowPlaying").FirstOrDefault();
            if (np != null)
            {
                src = (string?)np.Attribute("source") ?? "?";
                play = (string?)np.Element("playStatus") ?? "";
                loc = (string?)np.Element("ContentItem")?.Attribute("location") ?? "";
                track = (string?)np.Element("track") ?? "";
                artist = (string?)np.Element("artist") ?? "";
            }
        }
        catch { }

        // The model falls back to the Speaker's stored name whenever /info cannot be read.
        string firmware = "?", model = sp.Name, module = "?";
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{sp.Ip}:8090/info"));
            var info = x.Root!;
            model = (string?)info.Element("name") ?? sp.Name;
            var sw = info.Element("components")?.Elements("component").FirstOrDefault();
            // Firmware comes from the first component's softwareVersion, then firmwareVersion,
            // then swVersion, and otherwise stays "?".
            firmware = (string?)sw?.Element("softwareVersion")
                    ?? (string?)info.Element("firmwareVersion")
                    ?? (string?)info.Element("swVersion")
                    ?? "?";
            module = (string?)info.Element("moduleType") ?? "?";
        }
        catch { }

        // WsAlive is true only when a websocket handshake on port 8080 with the "gabbo"
        // subprotocol reaches Open within 800 ms.
        bool ws = false;
        try
        {
            using var sock = new ClientWebSocket();
            sock.Options.AddSubProtocol("gabbo");
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(800));
            await sock.ConnectAsync(new Uri($"ws://{sp.Ip}:8080/"), cts.Token);
            ws = sock.State == WebSocketState.Open;
            // The socket is closed immediately. If the close throws, the catch keeps ws as already
            // set, so an opened connection still counts as alive.
            await sock.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }

        return new NerdStats(src, play, loc, track, artist, firmware, model, module, ws);
    }

    // ---------------- Multiroom ----------------

    public record ZoneInfo(string Role, Speaker? Master, List<Speaker> Members);

    // Creates the multiroom group: first selected becomes the master and plays the stream;
    // the other selected speakers are added to its zone.
    public static async Task<string> PlayOnSelection(List<Speaker> selected, string stream, string title = "")
    {
        // An empty selection returns the literal "geen kamer" without any network call.
        if (selected.Count == 0) return "geen kamer";
        var master = selected[0];
        var first = await Play(master.ControlUrl, stream, title);
        // Entries sharing the master's MAC are removed, so a repeated master in the selection is
        // never added to its own zone.
        var members = selected.Skip(1).Where(m => m.Mac != master.Mac).ToList();
        if (members.Count > 0)
        {
            var body = $"<zone master=\"{master.Mac}\">" +
                       string.Concat(members.Select(m => $"<member ipaddress=\"{m.Ip}\">{m.Mac}</member>")) +
                       "</zone>";
            // The setZone result is discarded; the returned string reflects only the master's
            // SetAVTransportURI status.
            await PostST(master.Ip, "setZone", body);
        }
        return first;
    }

    public static async Task DissolveZones(List<Speaker> all)
    {
        // Holds the master MACs already handled, so a zone reported by both its master and its
        // members is dissolved with one removeZoneSlave call.
        var handled = new HashSet<string>();
        foreach (var sp in all)
        {
            try
            {
                var x = XDocument.Parse(await Http.GetStringAsync($"http://{sp.Ip}:8090/getZone"));
                var z = x.Descendants("zone").FirstOrDefault();
                var masterMac = (string?)z?.Attribute("master") ?? "";
                if (string.IsNullOrEmpty(masterMac) || handled.Contains(masterMac)) continue;

                var slaves = z!.Elements("member").ToList();
                if (slaves.Count == 0) continue;

                // The master must be present in the list to know its IP; zones whose master is
                // unknown are left alone.
                var master = all.FirstOrDefault(s => s.Mac.Equals(masterMac, StringComparison.OrdinalIgnoreCase));
                if (master == null) continue;

                // Rebuilds the member list from the getZone reply, copying each ipaddress
                // attribute and MAC text, and asks the master to drop all of them at once.
                var body = $"<zone master=\"{masterMac}\">" +
                       string.Concat(slaves.Select(m => $"<member ipaddress=\"{(string?)m.Attribute("ipaddress")}\">{m.Value}</member>")) +
                       "</zone>";
                await PostST(master.Ip, "removeZoneSlave", body);
                // PostST reports failures as strings instead of throwing, so the master is marked
                // handled even when the POST was refused.
                handled.Add(masterMac);
            }
            catch { }
        }
    }

    // Role of this speaker: "master" | "member" | "standalone"
    public static async Task<(string Role, Speaker? Master)> ZoneRole(Speaker sp, List<Speaker> all)
    {
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{sp.Ip}:8090/getZone"));
            var z = x.Descendants("zone").FirstOrDefault();
            var masterMac = (string?)z?.Attribute("master") ?? "";
            if (string.IsNullOrEmpty(masterMac)) return ("standalone", null);
            // A speaker counts as master only if its zone lists at least one member other than
            // itself; a zone that lists only itself reads as standalone.
            if (masterMac.Equals(sp.Mac, StringComparison.OrdinalIgnoreCase))
            {
                var slaves = z!.Elements("member").Select(m => m.Value).Where(v => !string.IsNullOrEmpty(v)
                              && !v.Equals(sp.Mac, StringComparison.OrdinalIgnoreCase)).ToList();
                return slaves.Count > 0 ? ("master", sp) : ("standalone", null);
            }
            // Master is null when the master MAC named by the speaker is not in the list.
            var m = all.FirstOrDefault(s => s.Mac.Equals(masterMac, StringComparison.OrdinalIgnoreCase));
            return ("member", m);
        }
        catch { return ("standalone", null); }
    }

    // Volledige multiroom-info: rol + alle leden van de groep.
    public static async Task<ZoneInfo> GetZoneInfo(Speaker sp, List<Speaker> all)
    {
        try
        {
            var x = XDocument.Parse(await Http.GetStringAsync($"http://{sp.Ip}:8090/getZone"));
            var z = x.Descendants("zone").FirstOrDefault();
            var masterMac = (string?)z?.Attribute("master") ?? "";
            if (string.IsNullOrEmpty(masterMac)) return new ZoneInfo("standalone", null, new List<Speaker>());

            // Empty entries and the master's own MAC are removed, and the remaining MACs are
            // matched against the list, so MACs not in the list are dropped from Members.
            var slaveMacs = z!.Elements("member").Select(m => m.Value)
                             .Where(v => !string.IsNullOrEmpty(v) && !v.Equals(masterMac, StringComparison.OrdinalIgnoreCase))
                             .ToList();
            var members = all.Where(s => slaveMacs.Any(mm => mm.Equals(s.Mac, StringComparison.OrdinalIgnoreCase))).ToList();

            // Uses the same rule as ZoneRole: a master with no other known members is reported as
            // standalone.
            if (masterMac.Equals(sp.Mac, StringComparison.OrdinalIgnoreCase))
                return members.Count > 0 ? new ZoneInfo("master", sp, members) : new ZoneInfo("standalone", null, new List<Speaker>());

            var m = all.FirstOrDefault(s => s.Mac.Equals(masterMac, StringComparison.OrdinalIgnoreCase));
            // For a member, Members holds the whole group as seen by this speaker, including the
            // speaker itself when it appears in the list.
            return new ZoneInfo("member", m, members);
        }
        catch { return new ZoneInfo("standalone", null, new List<Speaker>()); }
    }

    /// <summary>
    /// Creates the zone in one setZone POST, skipping any member that shares the master's MAC; it
    /// returns PostST's status string.
    /// </summary>
    public static Task<string> SetZone(Speaker master, List<Speaker> members)
    {
        var body = $"<zone master=\"{master.Mac}\">" +
                   string.Concat(members.Where(m => m.Mac != master.Mac).Select(m => $"<member ipaddress=\"{m.Ip}\">{m.Mac}</member>")) +
                   "</zone>";
        return PostST(master.Ip, "setZone", body);
    }

    /// <summary>
    /// Adds a single speaker to an existing zone through addZoneSlave; RemoveFromGroup below sends
    /// the same body to removeZoneSlave.
    /// </summary>
    public static Task<string> AddToGroup(Speaker master, Speaker member)
    {
        var body = $"<zone master=\"{master.Mac}\"><member ipaddress=\"{member.Ip}\">{member.Mac}</member></zone>";
        return PostST(master.Ip, "addZoneSlave", body);
    }

    public static Task<string> RemoveFromGroup(Speaker master, Speaker member)
    {
        var body = $"<zone master=\"{master.Mac}\"><member ipaddress=\"{member.Ip}\">{member.Mac}</member></zone>";
        return PostST(master.Ip, "removeZoneSlave", body);
    }

    // ---------------- playback / controls ----------------

    // Plays a stream on one speaker. Returns the SetAVTransportURI result.
    public static async Task<string> Play(string controlUrl, string stream, string title = "")
    {
        // ForceHttp runs first so that both CurrentURI and the DIDL res element carry the same
        // http form of the URL.
        stream = ForceHttp(stream);
        // The Stop result is ignored. The 250 ms pause comes before the new URI is set.
        await Soap(controlUrl, "Stop", "<u:Stop xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\"><InstanceID>0</InstanceID></u:Stop>");
        await Task.Delay(250);
        var set = await Soap(controlUrl, "SetAVTransportURI", BuildSetUri(stream, title));
        // If DIDL metadata is rejected, retry with empty metadata.
        if (!set.StartsWith("200") && !string.IsNullOrWhiteSpace(title))
        {
            await Task.Delay(150);
            set = await Soap(controlUrl, "SetAVTransportURI", BuildSetUri(stream, ""));
        }
        // Play is sent even when SetAVTransportURI failed and its own result is ignored, so
        // callers see only the set status.
        await Soap(controlUrl, "Play", "<u:Play xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\"><InstanceID>0</InstanceID><Speed>1</Speed></u:Play>");
        return set;
    }

    // With a title, sends DIDL metadata with object.item.audioItem.audioBroadcast for internet streams.
    static string BuildSetUri(string stream, string title)
    {
        // Without a title, CurrentURIMetaData is sent as an empty element.
        string md = "";
        if (!string.IsNullOrWhiteSpace(title))
        {
            var dl = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
                     "<item id=\"1\" parentID=\"0\" restricted=\"1\"><dc:title>" + SecurityElement.Escape(title) + "</dc:title>" +
                     "<upnp:class>object.item.audioItem.audioBroadcast</upnp:class>" +
                     "<res protocolInfo=\"http-get:*:audio/mpeg:*\">" + SecurityElement.Escape(stream) + "</res></item></DIDL-Lite>";
            // The DIDL document is escaped a second time because it travels as text inside
            // CurrentURIMetaData. Title and stream are already escaped inside it, so an "&" in a
            // title becomes "&amp;" in the DIDL and "&amp;amp;" in the SOAP body.
            md = SecurityElement.Escape(dl);
        }
        // CurrentURI goes through Esc, which escapes quotes and apostrophes as well as &, < and >.
        return "<u:SetAVTransportURI xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\"><InstanceID>0</InstanceID>" +
               "<CurrentURI>" + Esc(stream) + "</CurrentURI><CurrentURIMetaData>" + md + "</CurrentURIMetaData></u:SetAVTransportURI>";
    }

    public static Task Stop(string controlUrl) =>
        Soap(controlUrl, "Stop", "<u:Stop xmlns:u=\"urn:schemas-upnp-org:service:AVTransport:1\"><InstanceID>0</InstanceID></u:Stop>");

    // TOGGLE power. press+release = full tap.
    public static async Task Power(string ip)
    {
        // Sends a press and then a release with a 120 ms gap; the status strings of both POSTs are
        // ignored.
        await PostST(ip, "key", "<key state=\"press\" sender=\"Gabbo\">POWER</key>");
        await Task.Delay(120);
        await PostST(ip, "key", "<key state=\"release\" sender=\"Gabbo\">POWER</key>");
    }

    /// <summary>
    /// The level is clamped before sending, so 130 becomes 100 and -5 becomes 0.
    /// </summary>
    public static async Task Volume(string ip, int level) =>
        await PostST(ip, "volume", $"<volume>{Math.Clamp(level, 0, 100)}</volume>");

    // POST to the port-8090 API. Returns "200", or the status code with the response body.
    static async Task<string> PostST(string ip, string endpoint, string xml)
    {
        var content = new StringContent(xml, Encoding.UTF8);
        // Sets the content type explicitly to text/xml with charset utf-8, in place of the default
        // that StringContent would set.
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
        try
        {
            var resp = await Http.PostAsync($"http://{ip}:8090/{endpoint}", content);
            var body = await resp.Content.ReadAsStringAsync();
            // The body is read on success as well but is discarded then. Network errors and
            // timeouts come back as "ERR " plus the message instead of being thrown.
            return resp.IsSuccessStatusCode ? "200" : $"{(int)resp.StatusCode} {body}";
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }

    // SOAP to the AVTransport controlURL. Returns the status code, plus the <errorDescription>
    // (or faultstring) on a fault, zodat we precies zien WAAROM een kamer weigert.
    static async Task<string> Soap(string controlUrl, string action, string innerBody)
    {
        // innerBody is inserted without changes, so callers must pass well-formed, already escaped
        // XML.
        var xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                  "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                  "<s:Body>" + innerBody + "</s:Body></s:Envelope>";
        var content = new StringContent(xml, Encoding.UTF8);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };
        var req = new HttpRequestMessage(HttpMethod.Post, controlUrl) { Content = content };
        // The SOAPACTION header value is the quoted service URN followed by "#" and the action
        // name.
        req.Headers.Add("SOAPACTION", "\"urn:schemas-upnp-org:service:AVTransport:1#" + action + "\"");
        try
        {
            var resp = await Http.SendAsync(req);
            // On success only the numeric code is returned, for example "200", which is what
            // Play's StartsWith("200") check relies on.
            if (resp.IsSuccessStatusCode) return ((int)resp.StatusCode).ToString();
            var body = await resp.Content.ReadAsStringAsync();
            string detail = "";
            try
            {
                // The fault body is parsed in its own try block, so a body that is not XML leaves
                // only the status code.
                var xd = XDocument.Parse(body);
                detail = xd.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value
                         ?? xd.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value
                         ?? "";
            }
            catch { }
            // Trim removes the trailing space when there is no detail, so the result is, for
            // example, "500".
            return $"{(int)resp.StatusCode} {detail}".Trim();
        }
        catch (Exception ex) { return "ERR " + ex.Message; }
    }

    // ---------------- SSDP (multicast, LAN) ----------------

    static async Task<Dictionary<string, string>> Ssdp()
    {
        // The ST header limits replies to MediaRenderer devices, and MX lets devices spread their
        // replies over up to 2 seconds.
        var msg = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n";
        var found = new Dictionary<string, string>();

        // The Wi-Fi multicast lock lets the device receive multicast traffic; it is released in
        // the finally block even if sending or receiving throws.
        var wifi = (WifiManager?)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);
        var mlock = wifi?.CreateMulticastLock("tunebits");
        mlock?.Acquire();

        try
        {
            using var udp = new UdpClient();
            // Binds to an ephemeral port on all interfaces, and the replies come back to that
            // port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            var bytes = Encoding.ASCII.GetBytes(msg);
            // The target address can be overridden through the TUNEBIT_SSDP_ADDRESS environment
            // variable; the port stays 1900.
            var mcast = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("TUNEBIT_SSDP_ADDRESS") ?? "239.255.255.250"), 1900);
            await udp.SendAsync(bytes, bytes.Length, mcast);
            await Task.Delay(200);
            // The search is sent twice, 200 ms apart.
            await udp.SendAsync(bytes, bytes.Length, mcast);

            // Replies are collected for 5 seconds in total, and each receive is raced against the
            // time still left.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < deadline)
            {
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) break;
                var recvTask = udp.ReceiveAsync();
                var timeoutTask = Task.Delay(remaining);
                var done = await Task.WhenAny(recvTask, timeoutTask);
                // When the timer wins, the pending receive is abandoned and collection ends.
                if (done != recvTask) break;

                var result = await recvTask;
                var ip = result.RemoteEndPoint.Address.ToString();
                var text = Encoding.ASCII.GetString(result.Buffer);
                // If one IP sends several replies, its last LOCATION line overwrites the earlier
                // ones.
                foreach (var line in text.Split("\r\n"))
                    if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                        found[ip] = line["LOCATION:".Length..].Trim();
            }
        }
        finally
        {
            mlock?.Release();
        }
        return found;
    }

    static string? AvControl(string xml, string locationUrl)
    {
        var xd = XDocument.Parse(xml);
        XNamespace ns = "urn:schemas-upnp-org:device-1-0";
        // Takes the first service, in the UPnP device namespace, whose serviceType contains
        // "AVTransport".
        var svc = xd.Descendants(ns + "service").FirstOrDefault(s =>
            ((string?)s.Element(ns + "serviceType"))?.Contains("AVTransport") == true);
        if (svc == null) return null;
        var ctrl = (string?)svc.Element(ns + "controlURL") ?? "";
        return new Uri(new Uri(locationUrl), ctrl).ToString();
    }

    static string ForceHttp(string url)
    {
        url = url.Trim();
        if (url.EndsWith("?")) url = url[..^1];
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "http://" + url["https://".Length..];
        return url;
    }

    /// <summary>
    /// "&amp;" is replaced first so that the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                                    .Replace("\"", "&quot;").Replace("'", "&apos;");
}
