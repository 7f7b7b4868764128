/*
 * Lets the user search the public catalogue through RadioBrowser.Search, lists each hit with add
 * and preview buttons, and edits the caller's station list in place. Each add or remove changes
 * that shared list, calls the onChanged callback, and then redraws the "my stations" list. A
 * status banner uses a generation counter, so a delayed hide only clears the message it was
 * started for. Preview playback goes through an IAudioPreviewer that is looked up the first time
 * it is needed. Only one row previews at a time, tracked by its URL and button, and leaving the
 * page stops playback.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Extensions.DependencyInjection;

namespace TuneBitsApp;

// Full screen: search the public catalogue and add stations. Results carry the
// catalogue's metadata (country, language, tags, bitrate) and each row offers a
// preview before adding.
public partial class SearchPage : ContentPage
{
    /// <summary>
    /// This is the caller's own list, so additions and removals made here are visible to the
    /// caller, and _onChanged tells it that the list changed.
    /// </summary>
    private readonly List<Station> _stations;
    private readonly Action _onChanged;

    /// <summary>
    /// Info keeps the surface colour and normal text. Success and Error use their theme colour with
    /// white text, and Error stays 6 s instead of 3 s.
    /// </summary>
    private enum StatusKind { Info, Success, Error }

    public SearchPage(List<Station> stations, Action onChanged)
    {
        InitializeComponent();
        _stations = stations;
        _onChanged = onChanged;
        ApplyTheme();
        // Fills the "my stations" list once at construction. After that it is redrawn only after
        // an add or remove.
        RenderMine();
    }

    private async void OnBack(object sender, EventArgs e) => await Navigation.PopAsync();

    // ---- in-page status banner ------------------------------------------

    private int _statusGen;

    private void Status(string text, StatusKind kind = StatusKind.Info)
    {
        // Each message takes a new generation, so a pending hide from an older message finds a
        // different number and does nothing. For example, message A gets gen 1 with a 3 s timer,
        // and message B arrives at 1 s with gen 2. At 3 s, 1 != 2, so B stays on screen.
        int gen = ++_statusGen;
        StatusText.Text = text;
        StatusBanner.BackgroundColor = kind == StatusKind.Success ? Theme.Success
            : kind == StatusKind.Error ? Theme.Error
            : Theme.SurfaceLight;
        StatusText.TextColor = kind == StatusKind.Info ? Theme.Text : Colors.White;
        // A text ending in "..." marks work in progress and stays until a later Status or
        // ClearStatus replaces it.
        if (text.TrimEnd().EndsWith("...")) return;           // in flight: no timer
        // This is not awaited, so Status returns at once and the hide runs in the background.
        HideAfter(gen, kind == StatusKind.Error ? 6000 : 3000);
    }

    private async Task HideAfter(int gen, int ms)
    {
        await Task.Delay(ms);
        if (gen == _statusGen) ClearStatus();
    }

    private void ClearStatus()
    {
        // Bumping the generation turns any pending HideAfter into a no-op.
        _statusGen++;
        StatusText.Text = "";
        StatusBanner.BackgroundColor = Colors.Transparent;
    }

    // ---- theme -----------------------------------------------------------

    private void ApplyTheme()
    {
        BackgroundColor = Theme.Background;
        RootGrid.BackgroundColor = Theme.Background;
        Footer.BackgroundColor = Theme.Background;
        FooterRule.Color = Theme.SurfaceLight;
        Rule.Color = Theme.SurfaceLight;
        BackBtn.TextColor = Theme.Text;
        TitleLabel.TextColor = Theme.Text;
        MineHeader.TextColor = Theme.TextMuted;
        PoweredLabel.TextColor = Theme.DimText;
        SearchEntry.TextColor = Theme.Text;
        SearchEntry.PlaceholderColor = Theme.TextMuted;
        SearchEntry.BackgroundColor = Theme.Input;
        SearchBtn.BackgroundColor = Theme.Accent;
        SearchBtn.TextColor = Colors.White;
    }

    // ---- search ----------------------------------------------------------

    private async void OnSearch(object sender, EventArgs e)
    {
        string q = SearchEntry.Text?.Trim();
        // A blank or whitespace-only query does nothing, so the old results and status remain.
        if (string.IsNullOrWhiteSpace(q)) return;
        // Old rows are cleared before the request, so a failed search leaves an empty list rather
        // than stale results.
        SearchResults.Children.Clear();
        Status("Zoeken naar '" + q + "'...");
        try
        {
            // The handler is async void, so this try/catch is the only place that handles an error
            // from Search.
            var hits = await RadioBrowser.Search(q);
            Status(hits.Count == 0 ? "Niets gevonden."
                : hits.Count + " gevonden - tik + om toe te voegen.",
                hits.Count == 0 ? StatusKind.Info : StatusKind.Success);
            // Rows are built after the count is shown. Each row checks _stations at build time to
            // decide whether its add button is already a ✓.
            foreach (var h in hits) SearchResults.Children.Add(BuildResultRow(h));
        }
        catch (Exception ex)
        {
            Status("Zoekfout: " + ex.Message, StatusKind.Error);
        }
    }

    // ---- audition (the preview) ------------------------------------------

    private string _previewingUrl;
    private Button _previewingBtn;
    private IAudioPreviewer _previewer;

    // The per-platform player, resolved lazily from the MAUI dependency
    // container. Its events arrive on platform threads, so completion is
    // marshalled back to the main thread before touching the UI.
    private IAudioPreviewer Previewer()
    {
        // The previewer is cached once found. If the lookup returns null (no Handler yet or no
        // registration), the field stays null and the next call tries again.
        if (_previewer != null) return _previewer;
        _previewer = Handler?.MauiContext?.Services.GetService<IAudioPreviewer>();
        if (_previewer != null)
        {
            // The handlers are attached only on the call that first caches the instance, so they
            // are never subscribed twice.
            _previewer.Started += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
            {
                // Started can arrive after the user has stopped the preview or left the page, when
                // no button is tracked. In that case it is ignored.
                if (_previewingBtn == null) return;
                _previewingBtn.Text = "■";
                _previewingBtn.IsEnabled = true;
                ClearStatus();
            });
            _previewer.Failed += (_, msg) => MainThread.BeginInvokeOnMainThread(() =>
            {
                // On failure the error replaces the "loading..." text, and the tracked button
                // returns to ▶ so the user can try again.
                Status(msg, StatusKind.Error);
                ResetPreviewButton();
            });
        }
        return _previewer;
    }

    private View BuildResultRow(SearchHit hit)
    {
        var st = hit.Station;
        // Stations count as duplicates by Url only. A station already saved shows a disabled ✓
        // instead of +.
        bool added = _stations.Any(x => x.Url == st.Url);

        var add = new Button { Text = added ? "✓" : "+", FontSize = 16 };
        add.WidthRequest = 46;
        add.HeightRequest = 40;
        add.Padding = 0;
        add.BackgroundColor = added ? Theme.SurfaceLight : Theme.Accent;
        add.TextColor = Colors.White;
        add.IsEnabled = !added;

        var preview = new Button { Text = "▶", FontSize = 14 };
        preview.WidthRequest = 40;
        preview.HeightRequest = 40;
        preview.Padding = 0;
        preview.BackgroundColor = Theme.SurfaceLight;
        preview.TextColor = Theme.Text;
        // The lambda captures this row's URL and button, which lets TogglePreview restyle exactly
        // this button.
        preview.Clicked += (_, _) => TogglePreview(st.Url, preview);

        var info = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
        info.Children.Add(new Label
        {
            Text = st.Name,
            FontSize = 14,
            TextColor = Theme.Text,
        });
        var meta = new List<string>();
        if (!string.IsNullOrWhiteSpace(hit.Country)) meta.Add(hit.Country);
        if (!string.IsNullOrWhiteSpace(hit.Language)) meta.Add(hit.Language);
        // For example, Country "NL", Language "dutch" and tags [pop, hits] give the line "NL ·
        // dutch · pop, hits".
        if (hit.Tags.Count > 0) meta.Add(string.Join(", ", hit.Tags));
        if (meta.Count > 0)
        {
            info.Children.Add(new Label
            {
                Text = string.Join(" · ", meta),
                FontSize = 12,
                TextColor = Theme.TextMuted,
            });
        }
        bool hasRate = hit.Bitrate > 0;
        bool hasCodec = !string.IsNullOrWhiteSpace(hit.Codec);
        // For example, 128 and "MP3" give "128 kbps MP3", 0 and "AAC" give "AAC", and 0 with a
        // blank codec gives no label.
        string quality = hasRate && hasCodec ? hit.Bitrate + " kbps " + hit.Codec
            : hasRate ? hit.Bitrate + " kbps"
            : hasCodec ? hit.Codec : "";
        if (quality.Length > 0)
        {
            info.Children.Add(new Label
            {
                Text = quality,
                FontSize = 12,
                TextColor = Theme.TextMuted,
            });
        }

        add.Clicked += (_, _) =>
        {
            // The check is repeated on click because the same URL can appear in more than one
            // result row, and the first add must block the others.
            if (_stations.Any(x => x.Url == st.Url)) return;
            _stations.Add(st);
            // The order matters: the list changes first, then the caller is notified, then the
            // list is redrawn from the updated contents.
            _onChanged();
            RenderMine();
            add.Text = "✓";
            add.BackgroundColor = Theme.SurfaceLight;
            add.IsEnabled = false;
            Status("'" + st.Name + "' toegevoegd.", StatusKind.Success);
        };

        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Grid.SetColumn(add, 0);
        Grid.SetColumn(preview, 1);
        Grid.SetColumn(info, 2);
        row.Children.Add(add);
        row.Children.Add(preview);
        row.Children.Add(info);

        return new Border
        {
            Stroke = Theme.Border,
            StrokeThickness = 1,
            BackgroundColor = Theme.Surface,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = row,
        };
    }

    private void TogglePreview(string url, Button btn)
    {
        var p = Previewer();
        if (p == null)
        {
            Status("Voorbeluisteren niet beschikbaar.", StatusKind.Error);
            return;
        }
        // Tapping the row that is already previewing stops it. Tapping a different row switches
        // the preview to that station.
        if (_previewingUrl == url)
        {
            p.Stop();
            ResetPreviewButton();
            ClearStatus();
            return;
        }
        // The previous row's button is restored before this row takes over, so only one button
        // ever shows the busy or stop symbol.
        ResetPreviewButton();
        _previewingUrl = url;
        _previewingBtn = btn;
        // Busy until the previewer reports that playback has started, so the
        // button reads as waiting rather than playing.
        btn.Text = "⋯";
        btn.BackgroundColor = Theme.Accent;
        btn.TextColor = Colors.White;
        Status("Bezig met laden...");
        // The status ends in "...", so it has no hide timer. Started clears it and Failed replaces
        // it with the error.
        p.Play(url);
    }

    private void ResetPreviewButton()
    {
        if (_previewingBtn != null)
        {
            _previewingBtn.Text = "▶";
            _previewingBtn.BackgroundColor = Theme.SurfaceLight;
            _previewingBtn.TextColor = Theme.Text;
            _previewingBtn.IsEnabled = true;
        }
        _previewingUrl = null;
        _previewingBtn = null;
    }

    protected override void OnDisappearing()
    {
        // _previewer is still null if preview was never used, and then there is nothing to stop.
        _previewer?.Stop();   // leaving the page stops audition playback
        ResetPreviewButton();
        base.OnDisappearing();
    }

    // ---- my stations (removable here too) --------------------------------

    private void RenderMine()
    {
        // The list is rebuilt from scratch each time, so the rows always follow the list's current
        // order and contents.
        MineList.Children.Clear();
        if (_stations.Count == 0)
        {
            MineList.Children.Add(new Label
            {
                Text = "Nog geen zenders.",
                FontSize = 13,
                TextColor = Theme.TextMuted,
            });
            return;
        }
        foreach (var st in _stations)
            MineList.Children.Add(BuildMineRow(st));
    }

    private View BuildMineRow(Station st)
    {
        var name = new Label { Text = "★ " + st.Name, FontSize = 14, VerticalOptions = LayoutOptions.Center };
        name.TextColor = Theme.Text;

        var rm = new Button { Text = "×", FontSize = 18 };
        rm.WidthRequest = 46;
        rm.HeightRequest = 40;
        rm.Padding = 0;
        rm.BackgroundColor = Colors.Transparent;
        rm.TextColor = Theme.TextMuted;
        rm.Clicked += (_, _) =>
        {
            // The station is removed and the caller notified before redrawing, so the redraw no
            // longer contains this row.
            _stations.Remove(st);
            _onChanged();
            RenderMine();
            Status("'" + st.Name + "' verwijderd.");
        };

        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        Grid.SetColumn(name, 0);
        Grid.SetColumn(rm, 1);
        grid.Children.Add(name);
        grid.Children.Add(rm);

        return new Border
        {
            Stroke = Theme.Border,
            StrokeThickness = 1,
            BackgroundColor = Theme.Surface,
            Padding = new Thickness(12, 6),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = grid,
        };
    }
}
