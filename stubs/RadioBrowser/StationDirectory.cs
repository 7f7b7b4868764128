// Stand-in of the public RadioBrowser directory and the stations' streams, for running TuneBit
// here: the two endpoints RadioBrowser.Search and RadioBrowser.Random call, and /stream/{id} that
// the preview reads. Tests start it in-process; Program.cs runs it on its own.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RadioBrowserStandIn;

public sealed class StationDirectory : IDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:8095";

    static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static readonly string[] Adjectives = { "Zonnige", "Stille", "Gouden", "Blauwe", "Wilde", "Vrolijke", "Late", "Vroege", "Warme", "Koele", "Grote", "Kleine" };
    static readonly string[] Nouns = { "Golf", "Haven", "Duin", "Dijk", "Rivier", "Baai", "Wind", "Kust", "Brug", "Toren", "Molen", "Weide" };
    static readonly (string Country, string Language)[] Places = {
        ("The Netherlands", "dutch"), ("Belgium", "dutch,french"), ("Germany", "german"),
        ("France", "french"), ("Spain", "spanish"), ("The United Kingdom Of Great Britain And Northern Ireland", "english")
    };
    static readonly string[] Tags = { "pop,rock", "dance,electronic,house", "oldies", "talk", "classical", "hits, top 40 ,pop,charts" };
    static readonly int[] Bitrates = { 64, 96, 128, 192, 256, 320 };
    static readonly byte[] Chunk = SilentFrames(10);

    readonly List<JsonObject> _stations;
    readonly Dictionary<string, JsonObject> _streams = new();
    readonly WebApplication _app;
    int _requests, _listeners;

    /// <summary>Starts serving on baseUrl: the built-in catalogue (stations.json plus the generated
    /// rest), or only the stations of catalogueJson (a JSON array in the directory's own fields).</summary>
    public StationDirectory(string baseUrl = DefaultUrl, string? catalogueJson = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        string json = catalogueJson ?? File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(StationDirectory).Assembly.Location)!, "stations.json"));
        _stations = JsonNode.Parse(json, documentOptions: Lenient)!.AsArray().Select(n => n!.AsObject()).ToList();
        if (catalogueJson == null) _stations.AddRange(Generated(36000));
        foreach (var s in _stations) Resolve(s);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(BaseUrl);
        builder.Services.AddSingleton<IHostLifetime, NoSignals>();
        _app = builder.Build();
        _app.Use(async (ctx, next) => { Interlocked.Increment(ref _requests); await next(); });
        // Only order=clickcount is applied on this path in this stub, and offset is ignored.
        // RadioBrowser's byname endpoint also pages by offset and sorts by its other order values,
        // such as name and votes.
        _app.MapGet("/json/stations/byname/{name}", (string name, HttpRequest req) =>
        {
            var hits = Visible(req).Where(s => Text(s, "name").Contains(name, StringComparison.OrdinalIgnoreCase));
            if (req.Query["order"] == "clickcount")
                hits = req.Query["reverse"] == "true" ? hits.OrderByDescending(s => Number(s, "clickcount", 0)) : hits.OrderBy(s => Number(s, "clickcount", 0));
            return Page(hits.Take(Limit(req)));
        });
        // Every filter is ignored here except hidebroken, so offset and limit page through the
        // whole catalogue in its stored order. RadioBrowser's search endpoint narrows results by
        // fields such as name, tag and country, and it honours order and reverse.
        _app.MapGet("/json/stations/search", (HttpRequest req) =>
            Page(Visible(req).Skip(int.TryParse(req.Query["offset"], out int off) ? off : 0).Take(Limit(req))));
        _app.MapGet("/stream/{id}", Stream);
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public string BaseUrl { get; }

    /// <summary>How many requests it has answered, on any path.</summary>
    public int Requests => Volatile.Read(ref _requests);

    /// <summary>How many clients are reading a stream now.</summary>
    public int Listeners => Volatile.Read(ref _listeners);

    /// <summary>Stops at once: open streams end and the port is free again.</summary>
    public void Dispose()
    {
        using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        _app.StopAsync(soon.Token).GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// In this stub a station's stream is the same silent frames written every quarter second, not
    /// the station's live audio. A station marked not working answers 404.
    /// </summary>
    async Task Stream(string id, HttpContext ctx)
    {
        if (!_streams.TryGetValue(id, out var station) || !Working(station))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        ctx.Response.ContentType = "audio/mpeg";
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _app.Lifetime.ApplicationStopping);
        Interlocked.Increment(ref _listeners);
        try
        {
            while (true)
            {
                await ctx.Response.Body.WriteAsync(Chunk, stop.Token);
                await ctx.Response.Body.FlushAsync(stop.Token);
                await Task.Delay(250, stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally { Interlocked.Decrement(ref _listeners); }
    }

    /// <summary>Makes the station's urls absolute and remembers which one /stream/{id} plays.</summary>
    void Resolve(JsonObject s)
    {
        foreach (var field in new[] { "url", "url_resolved" })
        {
            string u = Text(s, field);
            int at = u.IndexOf("/stream/");
            if (at < 0 || !(u.StartsWith("/") || u.Contains("{host}"))) continue;
            _streams.TryAdd(u[(at + "/stream/".Length)..].Split('?')[0], s);
            s[field] = u.StartsWith("/") ? BaseUrl + u : u.Replace("{host}", new Uri(BaseUrl).Authority);
        }
    }

    IEnumerable<JsonObject> Visible(HttpRequest req) =>
        req.Query["hidebroken"] == "true" ? _stations.Where(Working) : _stations;

    static bool Working(JsonObject s) => Number(s, "lastcheckok", 1) != 0;

    static int Limit(HttpRequest req) => int.TryParse(req.Query["limit"], out int n) ? n : int.MaxValue;

    static IResult Page(IEnumerable<JsonObject> stations) =>
        Results.Text("[" + string.Join(",", stations.Select(s => s.ToJsonString())) + "]", "application/json");

    static string Text(JsonObject s, string field) =>
        s[field] is JsonValue v && v.TryGetValue(out string? t) ? t : "";

    static int Number(JsonObject s, string field, int missing) =>
        s[field] is JsonValue v && v.TryGetValue(out int n) ? n : missing;

    /// <summary>Ordinary working stations named from the parts above, the same on every start.</summary>
    static IEnumerable<JsonObject> Generated(int count)
    {
        for (int i = 0; i < count; i++)
        {
            var place = Places[i % Places.Length];
            string url = "/stream/gen" + i;
            yield return new JsonObject
            {
                ["name"] = $"{Adjectives[i % Adjectives.Length]} {Nouns[i / Adjectives.Length % Nouns.Length]} "
                    + (i / (Adjectives.Length * Nouns.Length) + 1),
                ["url"] = url, ["url_resolved"] = url, ["hls"] = 0,
                ["country"] = place.Country, ["language"] = place.Language, ["tags"] = Tags[i % Tags.Length],
                ["bitrate"] = Bitrates[i / 7 % Bitrates.Length], ["codec"] = i % 3 == 0 ? "aac" : "mp3",
                ["clickcount"] = i * 7919 % 1000, ["lastcheckok"] = 1
            };
        }
    }

    /// <summary>MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz) with an empty body: near silence.</summary>
    static byte[] SilentFrames(int count)
    {
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x64;
        return Enumerable.Repeat(frame, count).SelectMany(f => f).ToArray();
    }
}

/// <summary>Leaves Ctrl+C and SIGTERM alone: the tests' process or Program.cs decides when it stops.</summary>
sealed class NoSignals : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
