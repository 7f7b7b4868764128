// A plain stand-in of Bose SoundTouch speakers for running TuneBit here, written from the app's
// calls (BoseService, SpeakerMonitor): what one speaker answers on its port-8090 API, its UPnP
// AVTransport control and its "gabbo" websocket, all from its kept state.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace SoundTouchStandIn;

public sealed partial class Speakers
{
    const string AvTransport = "urn:schemas-upnp-org:service:AVTransport:1";

    // ---------------- port 8090 ----------------

    async Task Api(Speaker s, HttpContext ctx)
    {
        var path = ctx.Request.Path.Value?.TrimStart('/') ?? "";
        if (HttpMethods.IsGet(ctx.Request.Method))
        {
            XElement? doc;
            lock (_gate)
            {
                doc = path switch
                {
                    "info" => Info(s),
                    "now_playing" => NowPlaying(s),
                    "volume" => VolumeXml(s),
                    "getZone" => ZoneXml(s),
                    _ => null,
                };
            }
            await Reply(ctx, doc == null ? 404 : 200, doc ?? Errors(s, "no such path: /" + path));
            return;
        }
        if (!HttpMethods.IsPost(ctx.Request.Method) || path is not ("volume" or "key" or "setZone" or "addZoneSlave" or "removeZoneSlave"))
        {
            await Reply(ctx, 404, Errors(s, $"no such path: {ctx.Request.Method} /{path}"));
            return;
        }
        XElement body;
        try { body = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
        catch (Exception ex)
        {
            await Reply(ctx, 400, Errors(s, "malformed XML: " + ex.Message));
            return;
        }
        var error = Change(() => path switch
        {
            "volume" => SetVolume(s, body),
            "key" => Key(s, body),
            _ => ZoneChange(s, path, body),
        });
        await Reply(ctx, error == null ? 200 : 400, error == null ? new XElement("status", "/" + path) : Errors(s, error));
    }

    static string? SetVolume(Speaker s, XElement body)
    {
        if (body.Name != "volume" || !int.TryParse(body.Value.Trim(), out var n) || n < 0 || n > 100)
            return "expected <volume>0-100</volume>";
        s.Volume = n;
        return null;
    }

    // POWER press then release toggles standby and on.
    string? Key(Speaker s, XElement body)
    {
        var state = (string?)body.Attribute("state");
        if (body.Name != "key" || body.Value.Trim() != "POWER" || state is not ("press" or "release"))
            return "expected <key state=\"press|release\">POWER</key>";
        if (state == "press") s.PowerPressed = true;
        else if (s.PowerPressed)
        {
            s.PowerPressed = false;
            if (s.On) GoStandby(s);
            else PowerOn(s);
        }
        return null;
    }

    // setZone makes the zone of the listed members, addZoneSlave adds them, removeZoneSlave
    // sends them to standby; a zone with no members left ends.
    string? ZoneChange(Speaker s, string path, XElement body)
    {
        if (body.Name != "zone" || !s.DeviceId.Equals((string?)body.Attribute("master"), StringComparison.OrdinalIgnoreCase))
            return $"expected <zone master=\"{s.DeviceId}\"> with <member ipaddress=\"IP\">MAC</member> elements";
        var members = new List<Speaker>();
        foreach (var m in body.Elements("member"))
        {
            var member = ByMac(m.Value);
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

    XElement Info(Speaker s) =>
        new("info", new XAttribute("deviceID", s.DeviceId),
            new XElement("name", s.Name),
            new XElement("type", s.Type),
            new XElement("moduleType", s.ModuleType),
            new XElement("components",
                new XElement("component",
                    new XElement("componentCategory", "SCM"),
                    new XElement("softwareVersion", s.Firmware))));

    // A member reports its master's stream.
    XElement NowPlaying(Speaker s)
    {
        var np = new XElement("nowPlaying", new XAttribute("deviceID", s.DeviceId));
        if (!s.On)
        {
            np.Add(new XAttribute("source", "STANDBY"), new XElement("ContentItem", new XAttribute("source", "STANDBY")));
            return np;
        }
        var p = s.ZoneMaster ?? s;
        var source = p.Source == "" ? "INVALID_SOURCE" : p.Source;
        var item = new XElement("ContentItem", new XAttribute("source", source));
        np.Add(new XAttribute("source", source), item);
        if (p.Source == Upnp)
        {
            item.Add(new XAttribute("location", p.Uri), new XElement("itemName", p.Title));
            np.Add(new XElement("track", p.Title), new XElement("artist"), new XElement("stationName", p.Title));
        }
        np.Add(new XElement("playStatus", p.Playing ? "PLAY_STATE" : "STOP_STATE"));
        return np;
    }

    static XElement VolumeXml(Speaker s) =>
        new("volume", new XAttribute("deviceID", s.DeviceId),
            new XElement("targetvolume", s.Volume),
            new XElement("actualvolume", s.Volume),
            new XElement("muteenabled", "false"));

    // On the master and on each member; <zone /> outside a zone.
    XElement ZoneXml(Speaker s)
    {
        var master = s.ZoneMaster ?? s;
        var zone = new XElement("zone");
        var members = MembersOf(master).ToList();
        if (members.Count > 0)
            zone.Add(new XAttribute("master", master.DeviceId),
                     members.Select(m => new XElement("member", new XAttribute("ipaddress", m.Ip), m.DeviceId)));
        return zone;
    }

    static XElement Errors(Speaker s, string message) =>
        new("errors", new XAttribute("deviceID", s.DeviceId), new XElement("error", message));

    static Task Reply(HttpContext ctx, int status, XElement doc)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        return ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\" ?>" + doc.ToString(SaveOptions.DisableFormatting));
    }

    // ---------------- UPnP on port 8091: description and AVTransport control ----------------

    async Task UpnpControl(Speaker s, HttpContext ctx)
    {
        if (HttpMethods.IsGet(ctx.Request.Method) && ctx.Request.Path == "/description.xml")
        {
            XNamespace d = "urn:schemas-upnp-org:device-1-0";
            await Reply(ctx, 200, new XElement(d + "root",
                new XElement(d + "device",
                    new XElement(d + "deviceType", "urn:schemas-upnp-org:device:MediaRenderer:1"),
                    new XElement(d + "friendlyName", s.Name),
                    new XElement(d + "serviceList",
                        new XElement(d + "service",
                            new XElement(d + "serviceType", AvTransport),
                            new XElement(d + "serviceId", "urn:upnp-org:serviceId:AVTransport"),
                            new XElement(d + "controlURL", "/AVTransport/Control"))))));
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
        try
        {
            args = XDocument.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())
                .Descendants().FirstOrDefault(e => e.Name.LocalName == action);
        }
        catch { }
        var fault = args == null ? (402, "Invalid Args: no " + action + " element in a SOAP body") : action switch
        {
            "Stop" => Change<(int, string)?>(() => { s.Playing = false; return null; }),
            "SetAVTransportURI" => SetUri(s, args),
            "Play" => Change<(int, string)?>(() => StartPlay(s)),
            _ => (401, "Invalid Action: " + action),
        };
        XNamespace env = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace u = AvTransport;
        XNamespace c = "urn:schemas-upnp-org:control-1-0";
        var answer = fault is { } f
            ? new XElement(env + "Fault",
                new XElement("faultcode", "s:Client"),
                new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(c + "UPnPError",
                    new XElement(c + "errorCode", f.Item1),
                    new XElement(c + "errorDescription", f.Item2))))
            : new XElement(u + (action + "Response"), new XAttribute(XNamespace.Xmlns + "u", u));
        await Reply(ctx, fault == null ? 200 : 500,
            new XElement(env + "Envelope", new XAttribute(XNamespace.Xmlns + "s", env), new XElement(env + "Body", answer)));
    }

    // Keeps CurrentURI and the dc:title of the DIDL-Lite in CurrentURIMetaData for the next Play.
    (int, string)? SetUri(Speaker s, XElement args)
    {
        string Arg(string name) => args.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        var uri = Arg("CurrentURI");
        if (uri == "") return (402, "Invalid Args: CurrentURI is empty");
        var title = "";
        var meta = Arg("CurrentURIMetaData");
        if (meta != "")
        {
            XElement didl;
            try { didl = XElement.Parse(meta); }
            catch { return (714, "Illegal MIME-type: CurrentURIMetaData is not DIDL-Lite XML"); }
            if (didl.Name.LocalName != "DIDL-Lite") return (714, "Illegal MIME-type: CurrentURIMetaData is not DIDL-Lite XML");
            title = (string?)didl.Descendants(XName.Get("title", "http://purl.org/dc/elements/1.1/")).FirstOrDefault() ?? "";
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
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync(
            ctx.WebSockets.WebSocketRequestedProtocols.Contains("gabbo") ? "gabbo" : null);
        var queue = Channel.CreateUnbounded<string>();
        lock (_gate) s.Clients.Add(queue.Writer);
        var sending = Send(ws, queue.Reader);
        try
        {
            // Messages from the client are read only to see it go.
            using var gone = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _stop.Token);
            var buf = new byte[1024];
            while ((await ws.ReceiveAsync(buf, gone.Token)).MessageType != WebSocketMessageType.Close) { }
        }
        catch { }
        finally
        {
            lock (_gate) s.Clients.Remove(queue.Writer);
            queue.Writer.TryComplete();
        }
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

    static void Push(Speaker s, XElement update)
    {
        var msg = new XElement("updates", new XAttribute("deviceID", s.DeviceId), update).ToString(SaveOptions.DisableFormatting);
        foreach (var client in s.Clients) client.TryWrite(msg);
    }
}
