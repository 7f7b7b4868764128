/*
 * Points RadioBrowser at two local FakeHost mirrors and checks how it parses station JSON and
 * moves between mirrors. The static constructor sets the mirror variable only while forcing
 * RadioBrowser's type initialiser, then restores it, so phones launched elsewhere see the previous
 * value. In every test the first mirror is asked before the second.
 */
using System.Runtime.CompilerServices;

namespace TuneBit.Tests;

/// <summary>How RadioBrowser reads the directory's answers and moves between its mirrors, here
/// two addresses that answer what each test gives them.</summary>
public sealed class RadioRuleTests : IDisposable
{
    readonly FakeHost _first = new("http://127.0.0.1:8096/"), _second = new("http://127.0.0.1:8097/");

    static RadioRuleTests()
    {
        // The mirrors are read once, when RadioBrowser is first used; the phones keep their own.
        var kept = Environment.GetEnvironmentVariable("TUNEBIT_RADIOBROWSER");
        Environment.SetEnvironmentVariable("TUNEBIT_RADIOBROWSER", "http://127.0.0.1:8096,http://127.0.0.1:8097");
        // Forcing the type initialiser here binds the two local ports before the variable is put
        // back.
        RuntimeHelpers.RunClassConstructor(typeof(RadioBrowser).TypeHandle);
        Environment.SetEnvironmentVariable("TUNEBIT_RADIOBROWSER", kept);
    }

    public void Dispose()
    {
        _first.Dispose();
        _second.Dispose();
    }

    /// <summary>
    /// One minimal valid station, used as the second mirror's answer.
    /// </summary>
    const string Station = "{\"name\":\"Een FM\",\"url\":\"http://een/live\",\"country\":\"NL\"}";

    [Fact]
    public void Hits_skip_hls_and_nameless_stations_prefer_http_and_are_cleaned()
    {
        // Of the four entries, only Twee FM should survive: HLS FM is flagged hls, the next has no
        // name and the third has a blank one.
        _first.Answer = _ => (200, """
            [{"name":"HLS FM","url":"http://hls/live","hls":1},
             {"url":"http://naamloos/live"},
             {"name":"  ","url":"http://leeg/live"},
             {"name":" Twee FM ","url_resolved":"https://twee/live","url":"http://twee/live?","country":" NL ","language":"dutch",
              "tags":"pop, rock ,jazz,news","bitrate":128,"codec":"mp3","hls":0}]
            """);
        var hit = Assert.Single(RadioBrowser.Search("fm").Result);
        // The expected URL is the http one without its trailing question mark, even though the
        // entry also offers an https url_resolved; the name is trimmed.
        Assert.Equal(new Station("Twee FM", "http://twee/live"), hit.Station);
        // Country is trimmed, tags are split on commas and trimmed with three kept of the four
        // given, and the codec is upper-cased.
        Assert.Equal(("NL", "dutch", "pop rock jazz", 128, "MP3"), (hit.Country, hit.Language, string.Join(" ", hit.Tags), hit.Bitrate, hit.Codec));
    }

    [Fact]
    public void Search_returns_an_empty_answer_at_once_but_tries_the_next_mirror_after_an_error()
    {
        _first.Answer = _ => (200, "[]");
        _second.Answer = _ => (200, "[" + Station + "]");
        Assert.Empty(RadioBrowser.Search("een").Result);
        // An empty list is a valid answer, so the second mirror must not be asked.
        Assert.Empty(_second.Requests);

        _first.Answer = _ => (500, "");
        Assert.Equal("Een FM", Assert.Single(RadioBrowser.Search("een").Result).Station.Name);
        // The path shows the query sent: search by name, at most 25 results, broken stations
        // hidden, most clicked first.
        Assert.StartsWith("/json/stations/byname/een?limit=25&hidebroken=true&order=clickcount&reverse=true", _second.Requests.Single());
    }

    [Fact]
    public void Random_moves_on_past_an_empty_page_and_says_so_when_no_mirror_answers()
    {
        _first.Answer = _ => (200, "[]");
        _second.Answer = _ => (200, "[" + Station + "]");
        Assert.Equal("Een FM", RadioBrowser.Random().Result.Station.Name);
        // The last parameter must match between the two requests, so moving to the next mirror
        // repeats the same request tail rather than drawing a new one.
        Assert.Equal(_first.Requests.Single().Split('&').Last(), _second.Requests.Single().Split('&').Last());

        _first.Answer = _second.Answer = _ => (503, "");
        // When both mirrors fail, Random throws, and the message opens with the fixed text
        // followed by a parenthesised detail.
        var error = Assert.ThrowsAsync<Exception>(RadioBrowser.Random).Result;
        Assert.StartsWith("Geen radioserver bereikbaar voor wereldradio. (", error.Message);
    }
}
