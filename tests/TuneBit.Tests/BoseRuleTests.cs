/*
 * Checks how BoseService reads zones, plays on several speakers and falls back on a refused
 * stream, against one FakeHost on the speaker port. Every Speaker built by At shares the same IP
 * and control URL and differs only by MAC. As a result, all requests land on that one host, and
 * the tests tell speakers apart by MAC alone. Each test sets Answer before calling and then
 * inspects the recorded requests.
 */
namespace TuneBit.Tests;

/// <summary>The zone and playback rules of BoseService, against one speaker address that
/// answers what each test gives it.</summary>
public sealed class BoseRuleTests : IDisposable
{
    /// <summary>
    /// Control points at the same host prefix, so Play's SOAP requests reach the same listener.
    /// </summary>
    const string Ip = "127.0.0.60", Control = "http://127.0.0.60:8090/AVTransport/Control";
    /// <summary>
    /// The default answer is an ok status, for tests that only check what was sent.
    /// </summary>
    readonly FakeHost _speaker = new($"http://{Ip}:8090/") { Answer = _ => (200, "<status>ok</status>") };

    public void Dispose() => _speaker.Dispose();

    static Speaker At(string mac) => new(mac, "SoundTouch 10", Ip, mac, Control);

    /// <summary>
    /// Rows cover a standalone speaker; a master whose zone lists itself and an unknown MAC; a
    /// member; a zone that holds only its master; and a member whose master is not among the known
    /// speakers. Members are kept only when known and never include the master.
    /// </summary>
    [Theory]
    [InlineData("<zone />", "AAA", "AAA BBB", "standalone", null, "")]
    [InlineData("<zone master='AAA'><member ipaddress='x'>AAA</member><member>BBB</member><member>ZZZ</member></zone>", "AAA", "AAA BBB CCC", "master", "AAA", "BBB")]
    [InlineData("<zone master='AAA'><member>BBB</member><member>CCC</member></zone>", "BBB", "AAA BBB CCC", "member", "AAA", "BBB CCC")]
    [InlineData("<zone master='AAA'><member>AAA</member></zone>", "AAA", "AAA BBB", "standalone", null, "")]
    [InlineData("<zone master='AAA'><member>BBB</member></zone>", "BBB", "BBB", "member", null, "BBB")]
    public void GetZoneInfo_gives_the_role_master_and_known_members(string zone, string mac, string all, string role, string? master, string members)
    {
        _speaker.Answer = _ => (200, zone);
        var info = BoseService.GetZoneInfo(At(mac), all.Split(' ').Select(At).ToList()).Result;
        Assert.Equal((role, master, members), (info.Role, info.Master?.Mac, string.Join(" ", info.Members.Select(m => m.Mac))));
    }

    [Fact]
    public void PlayOnSelection_plays_on_the_first_and_never_names_it_as_a_zone_member()
    {
        // AAA appears twice in the list, yet the expected setZone names only BBB as a member, so
        // the first speaker becomes master and its repeat is dropped.
        Assert.Equal("200", BoseService.PlayOnSelection(new() { At("AAA"), At("BBB"), At("AAA") }, "http://radio/jazz", "Jazz").Result);
        Assert.Contains($"/setZone <zone master=\"AAA\"><member ipaddress=\"{Ip}\">BBB</member></zone>", _speaker.Requests);
    }

    /// <summary>
    /// The expected result is the status, followed by the UPnP errorDescription when present, else
    /// the faultstring, else the status alone.
    /// </summary>
    [Theory]
    [InlineData("<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><s:Body><s:Fault><faultstring>UPnPError</faultstring><detail><UPnPError><errorDescription>Illegal MIME-type</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>", "500 Illegal MIME-type")]
    [InlineData("<s:Envelope xmlns:s='http://schemas.xmlsoap.org/soap/envelope/'><s:Body><s:Fault><faultstring>UPnPError</faultstring></s:Fault></s:Body></s:Envelope>", "500 UPnPError")]
    [InlineData("kapot", "500")]
    public void A_refused_stream_reports_the_fault_after_a_retry_without_metadata(string fault, string result)
    {
        // Only SetAVTransportURI fails; other actions answer 200, so the closing Play request is
        // still recorded.
        _speaker.Answer = r => r.Contains("SetAVTransportURI") ? (500, fault) : (200, "");
        Assert.Equal(result, BoseService.Play(Control, "https://radio/jazz?", "Jazz & Co").Result);
        var sets = _speaker.Requests.Where(r => r.Contains("SetAVTransportURI")).ToList();
        Assert.Equal(2, sets.Count);
        // The title is escaped twice in the first attempt: once inside the metadata XML and again
        // as that XML travels in the SOAP body, so "&" becomes "&amp;amp;".
        Assert.Contains("Jazz &amp;amp; Co", sets[0]);
        Assert.Contains("<CurrentURI>http://radio/jazz</CurrentURI><CurrentURIMetaData></CurrentURIMetaData>", sets[1]);
        Assert.Contains("<u:Play ", _speaker.Requests.Last());
    }
}
