/*
 * Fetches internet radio stations from a Radio Browser JSON API, trying each mirror in turn until
 * one answers. Random picks a random page offset and returns one random station from it, while
 * Search looks stations up by name with the most-clicked first. Both pass the response text to
 * ParseHits, which drops HLS streams and entries without a name or a playable URL. The shared
 * HttpClient has an 8-second timeout and a User-Agent that the static constructor sets once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TuneBitsApp
{
    public static class RadioBrowser
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// When TUNEBIT_RADIOBROWSER is set, its comma-separated entries replace the built-in list
        /// entirely, and their order decides which mirror is tried first.
        /// </summary>
        static readonly string[] Mirrors = Environment.GetEnvironmentVariable("TUNEBIT_RADIOBROWSER")?.Split(',') ?? new[] {
            "http://de1.api.radio-browser.info", "http://fi1.api.radio-browser.info",
            "http://nl1.api.radio-browser.info", "http://all.api.radio-browser.info",
            "https://de1.api.radio-browser.info", "https://all.api.radio-browser.info"
        };
        static RadioBrowser() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("TuneBit/1.1"); }

        // Wereldradio: een blind random station met een BRUIKBARE url — één API-call.
        public static async Task<SearchHit> Random()
        {
            // The offset runs from 0 to 34999 and is fixed before the loop, so if a mirror returns
            // no usable stations for it, the next mirror is asked for the same offset.
            int off = System.Random.Shared.Next(0, 35000);
            string path = $"/json/stations/search?limit=50&hidebroken=true&offset={off}";
            // Only the most recent failure is kept, and its message is appended to the final
            // exception.
            Exception? last = null;
            foreach (var m in Mirrors)
            {
                try
                {
                    var res = ParseHits(await Http.GetStringAsync(m + path));
                    if (res.Count == 0) continue;
                    return res[System.Random.Shared.Next(res.Count)];
                }
                catch (Exception ex) { last = ex; }
            }
            // This is reached when every mirror either threw or gave an empty list, and last stays
            // null if none of them threw.
            throw new Exception("Geen radioserver bereikbaar voor wereldradio." + (last != null ? " (" + last.Message + ")" : ""));
        }

        public static async Task<List<SearchHit>> Search(string query)
        {
            string path = "/json/stations/byname/" + Uri.EscapeDataString(query)
                + "?limit=25&hidebroken=true&order=clickcount&reverse=true";
            Exception? last = null;
            foreach (var m in Mirrors)
            {
                // Unlike Random, an empty list is returned as is, and only an exception such as a
                // timeout or malformed JSON moves on to the next mirror.
                try { return ParseHits(await Http.GetStringAsync(m + path)); }
                catch (Exception ex) { last = ex; }
            }
            throw new Exception("Geen radioserver bereikbaar. Probeer het straks opnieuw." + (last != null ? " (" + last.Message + ")" : ""));
        }

        private static List<SearchHit> ParseHits(string json)
        {
            var list = new List<SearchHit>();
            using var doc = JsonDocument.Parse(json);
            foreach (var s in doc.RootElement.EnumerateArray())
            {
                string name = s.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                string urlResolved = s.TryGetProperty("url_resolved", out var rEl) ? rEl.GetString() ?? "" : "";
                string url = s.TryGetProperty("url", out var uEl) ? uEl.GetString() ?? "" : "";
                // Only a numeric value of exactly 1 marks a stream as HLS, and such entries are
                // skipped below.
                bool hls = s.TryGetProperty("hls", out var hEl) && hEl.ValueKind == JsonValueKind.Number && hEl.GetInt32() == 1;
                string country = s.TryGetProperty("country", out var cEl) ? cEl.GetString() ?? "" : "";
                string language = s.TryGetProperty("language", out var lEl) ? lEl.GetString() ?? "" : "";
                string tags = s.TryGetProperty("tags", out var tgEl) ? tgEl.GetString() ?? "" : "";
                int bitrate = s.TryGetProperty("bitrate", out var brEl) && brEl.ValueKind == JsonValueKind.Number ? brEl.GetInt32() : 0;
                string codec = s.TryGetProperty("codec", out var coEl) ? coEl.GetString() ?? "" : "";
                if (hls) continue;
                string playable = PickHttp(urlResolved, url);
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(playable)) continue;
                // At most three non-empty trimmed tags are kept, so "jazz, ,blues,soul,funk" gives
                // jazz, blues and soul.
                var tagList = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                          .Take(3).ToList();
                list.Add(new SearchHit(
                    new Station(name.Trim(), CleanUrl(playable)),
                    country.Trim(), language.Trim(), tagList, bitrate, codec.Trim().ToUpperInvariant()));
            }
            return list;
        }

        private static string PickHttp(string resolved, string url)
        {
            if (resolved.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return resolved;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return url;
            return string.IsNullOrWhiteSpace(resolved) ? url : resolved;
        }

        public static string CleanUrl(string u)
        {
            u = u.Trim();
            if (u.EndsWith("?")) u = u[..^1];
            return u;
        }
    }
}
