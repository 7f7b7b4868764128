/*
 * Settings screen that hands the shared station and speaker lists to the scene and search pages,
 * mirrors the global XRayMode flag in a switch, and lets the user pick one of five themes. Theme
 * and XRayMode are static state read throughout. Picking a theme applies it, recolours this page's
 * fixed controls and rebuilds the theme buttons so the check mark and colours follow the new
 * choice.
 */
using Microsoft.Maui.Controls;

namespace TuneBitsApp;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// The lists are kept by reference, so edits made on ScenesPage or SearchPage act on the same
    /// list objects the caller holds.
    /// </summary>
    private readonly List<Station> _stations;
    private readonly List<Speaker> _speakers;
    /// <summary>
    /// Never invoked on this page; it is only forwarded to SearchPage.
    /// </summary>
    private readonly Action _onStationsChanged;

    public SettingsPage(List<Station> stations, List<Speaker> speakers,
                        Action onStationsChanged)
    {
        InitializeComponent();
        _stations = stations;
        _speakers = speakers;
        _onStationsChanged = onStationsChanged;

        // Set before ApplyTheme, because ApplyTheme picks the thumb colour from IsToggled.
        XRaySwitch.IsToggled = XRayMode.IsOn;
        ApplyTheme();
        RenderThemes();
    }
    
    private async void OnManageScenes(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ScenesPage(_speakers, _stations));
    }


    private void OnXRayToggled(object sender, ToggledEventArgs e)
    {
        // Only the thumb colour depends on the toggle state, so just that is refreshed instead of
        // rerunning ApplyTheme.
        XRayMode.IsOn = e.Value;
        RefreshSwitchThumb();
    }

    private async void OnBack(object sender, EventArgs e) => await Navigation.PopAsync();

    private async void OnManage(object sender, EventArgs e)
    {
        await Navigation.PushAsync(
            new SearchPage(_stations, _onStationsChanged));
    }

    private async void OnHelp(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new HelpPage());
    }

    // --- thema's ---
    private void RenderThemes()
    {
        // Emptied first because every theme click calls this again; otherwise buttons would pile
        // up.
        ThemeList.Children.Clear();
        foreach (var id in new[] { ThemeId.Dark, ThemeId.Barbie,
                                   ThemeId.Flitsend, ThemeId.Zomer,
                                   ThemeId.HoogContrast })
        {
            var def = Theme.For(id);
            // Exactly one button gets accent colours and a check mark, e.g. with Zomer current
            // only the Zomer button is marked.
            bool active = Theme.Current == id;

            var btn = new Button
            {
                Text = active ? def.Name + "   ✓" : def.Name,
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = active ? Theme.Accent : Theme.Surface,
                TextColor = active ? Colors.White : Theme.Text,
                BorderColor = active ? Theme.Accent : Theme.Border,
                BorderWidth = 1
            };
            btn.Clicked += (_, _) =>
            {
                // Order matters: the theme must be applied before ApplyTheme and the rebuild read
                // the Theme colours.
                Theme.Apply(id, true);
                ApplyTheme();
                RenderThemes(); // markeer het vinkje bij het nieuwe thema
            };
            ThemeList.Children.Add(btn);
        }
    }

    // weefsels opnieuw kleuren zodat het zichtbare deel meteen meeverandert
    private void ApplyTheme()
    {
        BackgroundColor = Theme.Background;
        RootGrid.BackgroundColor = Theme.Background;

        Footer.BackgroundColor = Theme.Background;
        FooterRule.Color = Theme.SurfaceLight;

        BackBtn.TextColor = Theme.Text;
        TitleLabel.TextColor = Theme.Text;
        HelpHeaderBtn.TextColor = Theme.TextMuted;

        ManageHeader.TextColor = Theme.TextMuted;
        ThemeHeader.TextColor = Theme.TextMuted;
        AdvancedHeader.TextColor = Theme.TextMuted;

        XRayLabel.TextColor = Theme.Text;
        XRayHint.TextColor = Theme.DimText;
        PoweredLabel.TextColor = Theme.DimText;

        ManageBtn.BackgroundColor = Theme.Surface;
        ManageBtn.TextColor = Theme.Text;
        ManageBtn.BorderColor = Theme.Border;
        ManageBtn.BorderWidth = 1;

        ScenesBtn.BackgroundColor = Theme.Surface;
        ScenesBtn.TextColor = Theme.Text;
        ScenesBtn.BorderColor = Theme.Border;
        ScenesBtn.BorderWidth = 1;

        XRaySwitch.OnColor = Theme.Accent;
        // Same rule as RefreshSwitchThumb: accent when on, muted when off.
        XRaySwitch.ThumbColor = XRaySwitch.IsToggled ? Theme.Accent : Theme.TextMuted;
    }

    private void RefreshSwitchThumb()
    {
        XRaySwitch.ThumbColor = XRaySwitch.IsToggled ? Theme.Accent : Theme.TextMuted;
    }
}
