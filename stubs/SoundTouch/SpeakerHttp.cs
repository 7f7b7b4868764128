// A plain stand-in of Bose SoundTouch speakers for running TuneBit here, written from the app's
// calls (BoseService, SpeakerMonitor): what one speaker answers on its port-8090 API, its UPnP
// AVTransport control and its "gabbo" websocket, all from its kept state.
using System.Net.WebSockets;
using System.Security;
using System.Text;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace SoundTouchStandIn;

public sealed partial class Speakers
{
    const string AvTransport = "urn:schemas-upnp-org:service:AVTransport:1";

    // ---------------- port 8090 ----------------

    async Task Api(Speaker s, HttpContext ctx)
    {
        var path = ctx.Request.Path.Value!.TrimStart('/');
        if (HttpMethods.IsGet(ctx.Request.Method))
        {
            string? doc;
            lock (_gate)
                doc = path switch { "info" => Info(s), "now_playing" => NowPlaying(s), "volume" => VolumeXml(s), "getZone" => ZoneXml(s), _ => null };
            await Reply(ctx, doc == null ? 404 : 200, doc ?? Errors(s, "no such path: /" + path));
            return;
        }
        Func<XElement, string?>? act = path switch
        {
            "volume" => body => SetVolume(s, body),
            "key" => body => Key(s, body),
            "setZone" or "addZoneSlave" or "removeZoneSlave" => body => ZoneChange(s, path, body),
            _ => null,
        };
        if (act == null || !HttpMethods.IsPost(ctx.Request.Method))
        {
            await Reply(ctx, 404, Errors(s, $"no such path: {ctx.Request.Method} /{path}"));
            return;
        }
        XElement? body = null;
        try { body = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
        catch (XmlException) { }
        var error = body == null ? "malformed XML" : Change(() => act(body));
        await Reply(ctx, error == null ? 200 : 400, error == null ? $"<status>/{path}</status>" : Errors(s, error));
    }

    static string? SetVolume(Speaker s, XElement body)
    {
        if (body.Name != "volume" || !int.TryParse(body.Value.Trim(), out var n) || n < 0 || n > 100)
            return "expected <volume>0-100</volume>";
        s.Volume = n;
        return null;
    }

    // POWER press then release toggles standby and on (on again: the last stream or source).
    string? Key(Speaker s, XElement body)
    {
        var state = (string?)body.Attribute("state");
        // Only the POWER key is accepted in this stub. The SoundTouch API also takes keys such as
        // PLAY, PAUSE, MUTE and PRESET_1 to PRESET_6.
        if (body.Name != "key" || body.Value.Trim() != "POWER" || state is not ("press" or "release"))
            return "expected <key state=\"press|release\">POWER</key>";
        if (state == "press") s.PowerPressed = true;
        else if (s.PowerPressed)
        {
            s.PowerPressed = false;
            if (s.On) GoStandby(s);
            else (s.On, s.Playing) = (true, s.Source != "");
        }
        return null;
    }

    // setZone makes the zone of the listed members, addZoneSlave adds them, removeZoneSlave sends
    // them to standby; a zone with no members left ends.
    string? ZoneChange(Speaker s, string path, XElement body)
    {
        if (body.Name != "zone" || !s.DeviceId.Equals((string?)body.Attribute("master"), StringComparison.OrdinalIgnoreCase))
            return $"expected <zone master=\"{s.DeviceId}\"> holding <member ipaddress=\"IP\">MAC</member> elements";
        var members = new List<Speaker>();
        foreach (var m in body.Elements("member"))
        {
            var member = _list.FirstOrDefault(x => x.DeviceId.Equals(m.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            if (member == null) return "unknown member: " + m.Value;
            if (member != s) members.Add(member);
        }
        if (path == "removeZoneSlave")
        {
            foreach (var m in members.Where(m => m.ZoneMaster == s)) Drop(m);
            return null;
        }
        if (!s.On) return "the master is in standby";
        Detach(s);
        if (path == "setZone")
            foreach (var m in MembersOf(s).Except(members).ToList()) Drop(m);
        foreach (var m in members) Join(m, s);
        return null;
    }

    /// <summary>
    /// Every speaker reports the same fixed type, module type and software version in this stub,
    /// and no networkInfo. A real SoundTouch reports its own model and firmware and lists its
    /// network addresses.
    /// </summary>
    static string Info(Speaker s) =>
        $"""<info deviceID="{s.DeviceId}"><name>{Esc(s.Name)}</name><type>SoundTouch 10</type><moduleType>sm2</moduleType>""" +
        "<components><component><componentCategory>SCM</componentCategory><softwareVersion>27.0.6.46330.5043500</softwareVersion></component></components></info>";

    // A member reports its master's stream.
    string NowPlaying(Speaker s)
    {
        var p = s.ZoneMaster ?? s;
        var source = Esc(!s.On ? "STANDBY" : p.Source == "" ? "INVALID_SOURCE" : p.Source);
        var np = $"""<nowPlaying deviceID="{s.DeviceId}" source="{source}">""";
        if (!s.On) return np + "<ContentItem source=\"STANDBY\" /></nowPlaying>";
        var status = $"<playStatus>{(p.Playing ? "PLAY_STATE" : "STOP_STATE")}</playStatus></nowPlaying>";
        if (p.Source != Upnp) return np + $"""<ContentItem source="{source}" />{status}""";
        var title = Esc(p.Title);
        return np + $"""<ContentItem source="UPNP" location="{Esc(p.Uri)}"><itemName>{title}</itemName></ContentItem>""" +
               $"<track>{title}</track><artist /><stationName>{title}</stationName>{status}";
    }

    /// <summary>
    /// Mute is always false in this stub, while a real speaker reports whether it is muted.
    /// </summary>
    static string VolumeXml(Speaker s) =>
        $"""<volume deviceID="{s.DeviceId}"><targetvolume>{s.Volume}</targetvolume><actualvolume>{s.Volume}</actualvolume><muteenabled>false</muteenabled></volume>""";

    // The same on the master and on each member; <zone /> outside a zone.
    string ZoneXml(Speaker s)
    {
        var master = s.ZoneMaster ?? s;
        var members = MembersOf(master).Select(m => $"""<member ipaddress="{m.Ip}">{m.DeviceId}</member>""").ToList();
        return members.Count == 0 ? "<zone />" : $"""<zone master="{master.DeviceId}">{string.Concat(members)}</zone>""";
    }

    static string Errors(Speaker s, string message) => $"""<errors deviceID="{s.DeviceId}"><error>{Esc(message)}</error></errors>""";

    static string Esc(string text) => SecurityElement.Escape(text);

    static Task Reply(HttpContext ctx, int status, string xml)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        return ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" + xml);
    }

    // ---------------- UPnP on port 8091: description and AVTransport control ----------------

    async Task UpnpControl(Speaker s, HttpContext ctx)
    {
        if (HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Path == "/description.xml")
        {
            // This description gives only the device type, friendly name and AVTransport control
            // URL. A UPnP device description also carries specVersion, a UDN, and each service's
            // serviceId, SCPDURL and eventSubURL.
            await Reply(ctx, 200, $"""<root xmlns="urn:schemas-upnp-org:device-1-0"><device><deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>{Esc(s.Name)}</friendlyName>""" +
                                  $"<serviceList><service><serviceType>{AvTransport}</serviceType><controlURL>/AVTransport/Control</controlURL></service></serviceList></device></root>");
            return;
        }
        if (!HttpMethods.IsPost(ctx.Request.Method) || ctx.Request.Path != "/AVTransport/Control")
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        var action = ctx.Request.Headers["SOAPACTION"].ToString().Trim('"');
        action = action[(action.IndexOf('#') + 1)..];
        XElement? args = null;
        try { args = XDocument.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()).Descendants().FirstOrDefault(e => e.Name.LocalName == action); }
        catch (XmlException) { }
        // Only Stop, SetAVTransportURI and Play are handled in this stub, and every other action
        // gets fault 401. AVTransport:1 also requires actions such as GetTransportInfo,
        // GetPositionInfo and GetMediaInfo.
        var fault = args == null ? (402, $"Invalid Args: no {action} element in a SOAP body") : action switch
        {
            "Stop" => Change<(int, string)?>(() => { s.Playing = false; return null; }),
            "SetAVTransportURI" => SetUri(s, args),
            "Play" => Change(() => StartPlay(s)),
            _ => (401, "Invalid Action: " + action),
        };
        var answer = fault is { } f
            ? "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
              $"<errorCode>{f.Item1}</errorCode><errorDescription>{Esc(f.Item2)}</errorDescription></UPnPError></detail></s:Fault>"
            : $"""<u:{action}Response xmlns:u="{AvTransport}" />""";
        await Reply(ctx, fault == null ? 200 : 500,
            $"""<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>{answer}</s:Body></s:Envelope>""");
    }

    // Keeps CurrentURI and the dc:title of the DIDL-Lite in CurrentURIMetaData for the next Play.
    (int, string)? SetUri(Speaker s, XElement args)
    {
        string Arg(string name) => args.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        var (uri, meta, title) = (Arg("CurrentURI"), Arg("CurrentURIMetaData"), "");
        if (uri == "") return (402, "Invalid Args: CurrentURI is empty");
        if (meta != "")
        {
            XElement? didl = null;
            try { didl = XElement.Parse(meta); } catch (XmlException) { }
            if (didl?.Name.LocalName != "DIDL-Lite") return (714, "Illegal MIME-type: CurrentURIMetaData is not DIDL-Lite");
            title = didl.Descendants(XName.Get("title", "http://purl.org/dc/elements/1.1/")).FirstOrDefault()?.Value ?? "";
        }
        lock (_gate) (s.NextUri, s.NextTitle) = (uri, title);
        return null;
    }

    (int, string)? StartPlay(Speaker s)
    {
        if (s.NextUri == "") return (701, "Transition not available: no URI set");
        PlayStream(s, s.NextUri, s.NextTitle);
        return null;
    }

    // ---------------- websocket on port 8080 ----------------

    async Task Socket(Speaker s, HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync(ctx.WebSockets.WebSocketRequestedProtocols.Contains("gabbo") ? "gabbo" : null);
        var queue = Channel.CreateUnbounded<string>();
        lock (_gate) s.Clients.Add(queue.Writer);
        var sending = Send(ws, queue.Reader);
        try
        {
            // The client's own messages are read only to see it go.
            using var gone = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _stop.Token);
            var buf = new byte[1024];
            while ((await ws.ReceiveAsync(buf, gone.Token)).MessageType != WebSocketMessageType.Close) { }
        }
        catch { }
        lock (_gate) s.Clients.Remove(queue.Writer);
        queue.Writer.TryComplete();
        await sending;
        if (ws.State == WebSocketState.CloseReceived)
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", _stop.Token); } catch { }
    }

    async Task Send(WebSocket ws, ChannelReader<string> queue)
    {
        try
        {
            await foreach (var msg in queue.ReadAllAsync())
                await ws.SendAsync(Encoding.UTF8.GetBytes(msg), WebSocketMessageType.Text, true, _stop.Token);
        }
        catch { }
    }

    static void Push(Speaker s, string update)
    {
        foreach (var client in s.Clients) client.TryWrite($"""<updates deviceID="{s.DeviceId}">{update}</updates>""");
    }
}
