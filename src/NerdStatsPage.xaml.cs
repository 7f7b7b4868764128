using Microsoft.Maui.Controls;

namespace TuneBitsApp;

/// <summary>
/// NERD Stats / Xray: native detail view that shows network, hardware, playback
/// and group state for the selected speaker, pulled live via BoseService.GetNerdStats.
/// </summary>
public partial class NerdStatsPage : ContentPage
{
    private readonly Speaker _sp;
    private readonly string _displayName, _role, _masterName;
    private readonly int _followers;

    // nickname is already resolved by the caller, so the page stays dependency-free
    public NerdStatsPage(Speaker sp, string displayName, string role = null,
                         string masterName = null, int followers = 0)
    {
        InitializeComponent();
        // Stored once and never reassigned; OnAppearing reads them on every appearance.
        _sp = sp; _displayName = displayName;
        _role = role; _masterName = masterName; _followers = followers;
        // Called after InitializeComponent because the named elements are null before it runs.
        ApplyTheme();
    }

    /// <summary>
    /// Runs on every appearance, so coming back from a pushed page fetches fresh stats.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        SpeakerHeader.Text = _displayName + "   (" + _sp.Name + ")";
        // The placeholder stays visible until GetNerdStats returns.
        StatsBody.Text = "laden...";
        var st = await BoseService.GetNerdStats(_sp);
        StatsBody.Text = Format(st);
    }

    /// <summary>
    /// Left-aligns the key in 14 columns, so Row("IP", "x") gives "IP", 12 spaces, then "x". Columns
    /// only line up in StatsBody's monospace font.
    /// </summary>
    internal static string Row(string k, string v) => $"{k,-14}{v}";

    private string Format(BoseService.NerdStats s)
    {
        // Any value other than these three, including null, shows "?". A null _masterName prints
        // as "lid van " with no name.
        string role = _role switch
        {
            "master"     => $"baas (+{_followers} luistert mee)",
            "member"     => "lid van " + _masterName,
            "standalone" => "los",
            _            => "?",
        };
        var lines = new[]
        {
            "-- NETWERK --",
            Row("IP", _sp.Ip),
            Row("MAC", _sp.Mac),
            Row("WebSocket", s.WsAlive ? "verbonden (gabbo, poort 8080)" : "geen verbinding"),
            "",
            "-- HARDWARE --",
            Row("Model", _sp.Name),
            Row("Firmware", s.Firmware),
            Row("Module", s.Module),
            "",
            "-- AFSPELEN --",
            Row("Bron", s.Source),
            Row("Status", string.IsNullOrEmpty(s.PlayStatus) ? "-" : s.PlayStatus),
            Row("Stream", string.IsNullOrEmpty(s.Location) ? "-" : s.Location),
            Row("Track", string.IsNullOrEmpty(s.Track) ? "-" : s.Track),
            Row("Artiest", string.IsNullOrEmpty(s.Artist) ? "-" : s.Artist),
            "",
            "-- GROEP --",
            Row("Rol", role),
        };
        // The empty entries become blank lines between sections.
        return string.Join("\n", lines);
    }

    private async void OnBack(object sender, System.EventArgs e) => await Navigation.PopAsync();

    /// <summary>Brand palette. The codebehind owns colors, not the XAML.</summary>
    private void ApplyTheme()
    {
        BackgroundColor = Theme.Background;
        RootGrid.BackgroundColor = Theme.Background;
        Footer.BackgroundColor = Theme.Background;
        FooterRule.Color = Theme.SurfaceLight;

        BackBtn.TextColor = Theme.Text;
        TitleLabel.TextColor = Theme.Text;
        SpeakerHeader.TextColor = Theme.Text;
        StatsBody.TextColor = Theme.TextMuted;
        PoweredLabel.TextColor = Theme.DimText;
    }
}
