/*
 * Edits one scene (its name, a radio station, and which speakers play at what volume) and writes
 * it into the stored scene list when the user goes back. The constructor copies the scene into
 * page state: the picked station, plus two dictionaries keyed by speaker MAC that hold on/off and
 * volume for each speaker. The picker and the room rows only read and update that state through
 * their event handlers, and nothing is saved until OnBack runs. OnBack builds a fresh Scene from
 * that state, checks the name, then replaces or appends it in SceneStore before leaving the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TuneBitsApp;

public partial class SceneEditPage : ContentPage
{
    /// <summary>
    /// The scene as passed in. Its Name is the old name, which OnBack uses to find the stored entry
    /// and to skip itself in the duplicate check.
    /// </summary>
    private Scene _scene;
    private readonly List<Speaker> _speakers;
    private readonly List<Station> _stations;
    /// <summary>
    /// Null means no station is chosen, and the scene is then saved with an empty station name and
    /// URL.
    /// </summary>
    private Station? _pickedStation;
    /// <summary>
    /// Both dictionaries are keyed by speaker MAC, filled for every speaker in the constructor, and
    /// changed only by the handlers in BuildRoomRow.
    /// </summary>
    private readonly Dictionary<string, bool> _enabled = new();
    private readonly Dictionary<string, int>  _volume  = new();

    public SceneEditPage(Scene scene, List<Speaker> speakers, List<Station> stations)
    {
        InitializeComponent();
        _scene = scene;
        _speakers = speakers;
        _stations = stations;

        NameEntry.Text = _scene.Name;

        // Rebuilt from the scene's own name and URL, so a saved station is kept even when it no
        // longer appears in the station list.
        if (!string.IsNullOrEmpty(_scene.StationUrl))
            _pickedStation = new Station(_scene.StationName, _scene.StationUrl);

        foreach (var sp in _speakers)
        {
            // A speaker starts enabled only if the scene has a member with its MAC; otherwise it
            // starts off, at the default volume of 30.
            var m = _scene.Members.FirstOrDefault(x => x.SpeakerMac == sp.Mac);
            _enabled[sp.Mac] = m != null;
            _volume[sp.Mac] = m?.Volume ?? 30;
        }

        // These run after the picked station and dictionaries are set, because the picker
        // selection and the room rows read them.
        ApplyTheme();
        BuildStationPicker();
        RenderRooms();

        // Nieuwe scene: veldje open zodat typen meteen kan
        if (string.IsNullOrEmpty(_scene.Name))
            Dispatcher.Dispatch(async () => { await Task.Delay(200); NameEntry.Focus(); });
    }

    private void BuildStationPicker()
    {
        StationPicker.Items.Clear();
        foreach (var s in _stations) StationPicker.Items.Add(s.Name);
        if (_pickedStation != null)
        {
            // Matches on URL, not name. If no station matches, the picker stays unselected while
            // _pickedStation still holds the saved station.
            int idx = _stations.FindIndex(s => s.Url == _pickedStation.Url);
            if (idx >= 0) StationPicker.SelectedIndex = idx;
        }
    }

    private void OnStationChanged(object? sender, EventArgs e)
    {
        // A negative index leaves the previous choice in place, so the picker itself never clears
        // the station.
        if (StationPicker.SelectedIndex >= 0)
            _pickedStation = _stations[StationPicker.SelectedIndex];
    }

    private void RenderRooms()
    {
        RoomsList.Children.Clear();

        // With no speakers, or no stations, only a hint is shown and no rows are built; the
        // speaker check wins when both lists are empty. The enabled states set in the constructor
        // still count when saving.
        if (_speakers.Count == 0)
        {
            RoomsList.Children.Add(new Label
            {
                Text = "Geen speakers bekend.",
                FontSize = 13,
                TextColor = Theme.TextMuted,
            });
            return;
        }
        if (_stations.Count == 0)
        {
            RoomsList.Children.Add(new Label
            {
                Text = "Voeg eerst een zender toe via het hoofdscherm.",
                FontSize = 13,
                TextColor = Theme.TextMuted,
            });
            return;
        }

        foreach (var sp in _speakers)
            RoomsList.Children.Add(BuildRoomRow(sp));
    }

    private View BuildRoomRow(Speaker sp)
    {
        bool on = _enabled.GetValueOrDefault(sp.Mac, false);

        // Een rij per kamer: naam + aan/uit, en eronder (alléén zichtbaar als
        // de kamer aan staat) een volume-slider.
        var nameLabel = new Label
        {
            Text = sp.Name, FontSize = 15, TextColor = Theme.Text,
            VerticalOptions = LayoutOptions.Center
        };
        // The thumb color follows the toggle state here and again in the Toggled handler below.
        var toggle = new Switch { IsToggled = on, OnColor = Theme.Accent, ThumbColor = on ? Theme.Accent : Theme.TextMuted, VerticalOptions = LayoutOptions.Center };
        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        Grid.SetColumn(nameLabel, 0); Grid.SetColumn(toggle, 1);
        topRow.Children.Add(nameLabel); topRow.Children.Add(toggle);

        int vol = _volume.GetValueOrDefault(sp.Mac, 30);
        var volLabel = new Label { Text = $"Volume {vol}%", FontSize = 12, TextColor = Theme.TextMuted };
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = vol,
            MinimumTrackColor = Theme.Accent,
            MaximumTrackColor = Theme.SurfaceLight,
            ThumbColor = Theme.Accent,
        };
        slider.ValueChanged += (_, e) =>
        {
            // The slider gives a double and the cast truncates, so 42.7 is stored and shown as 42.
            int v = (int)e.NewValue;
            _volume[sp.Mac] = v;
            volLabel.Text = $"Volume {v}%";
        };

        var detail = new VerticalStackLayout
        {
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0),
            IsVisible = on,
            Children = { volLabel, slider }
        };

        // Hiding the volume block keeps the stored volume, so turning a room back on restores the
        // earlier value.
        toggle.Toggled += (_, e) =>
        {
            _enabled[sp.Mac] = e.Value;
            detail.IsVisible = e.Value;
            toggle.ThumbColor = e.Value ? Theme.Accent : Theme.TextMuted;
        };

        var col = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { topRow, detail }
        };

        return new Border
        {
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Border,
            StrokeThickness = 1,
            Padding = new Thickness(14, 10),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = col
        };
    }

    private async void OnBack(object sender, EventArgs e)
    {
        // Het veld is het enige manier om de naam te wijzigen, dus die uitlezen
        // hier.
        string newName = (NameEntry.Text ?? "").Trim();

        // Een nieuwe scene die totaal leeg is afsluiten: gewoon terug, niets
        // opslaan en geen waarschuwingen.
        bool isNew = string.IsNullOrEmpty(_scene.Name);
        // Members follow the order of _speakers and include enabled speakers only; a member whose
        // speaker is not in _speakers is not carried over.
        var members = new List<SceneMember>();
        foreach (var sp in _speakers)
            if (_enabled.GetValueOrDefault(sp.Mac, false))
                members.Add(new SceneMember(sp.Mac, _volume.GetValueOrDefault(sp.Mac, 30)));
        string stationName = _pickedStation?.Name ?? "";
        string stationUrl = _pickedStation?.Url ?? "";
        if (isNew && string.IsNullOrEmpty(newName) &&
            string.IsNullOrEmpty(stationUrl) && members.Count == 0)
        {
            await Navigation.PopAsync();
            return;
        }

        // 1. Geen naam → nooit opslaan zonder naam. Meld en kan teruggescroll.
        if (string.IsNullOrEmpty(newName))
        {
            bool ok = await DisplayAlert("Naam ontbreekt",
                "Geef de scene een naam, anders kan ze niet bewaard worden.",
                "Naam invullen", "Verwijderen");
            // Yes focuses the name field and stays on the page without saving; the other button
            // leaves without saving.
            if (ok) { NameEntry.Focus(); return; }
            // gebruiker wil 'm kennelijk niet → gewoon weg zonder opslaan
            await Navigation.PopAsync();
            return;
        }

        // 2. Bestaat de naam al (bij een andere scene, ongeacht hoofd-/kleine letters)
        //    → melden en kan naam aanpassen.
        var all = SceneStore.Load();
        // Scenes whose name equals the old name, ignoring case, are skipped. So renaming "Keuken"
        // to "keuken" is not a duplicate, but taking another scene's name in any casing is.
        bool duplicate = all.Any(s =>
            !s.Name.Equals(_scene.Name, StringComparison.OrdinalIgnoreCase) &&
            s.Name.Equals(newName, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            await DisplayAlert("Naam bestaat al",
                $"Er bestaat al een scene met de naam '{newName}'. Kies een andere naam.",
                "Ok");
            NameEntry.Focus();
            return;
        }

        // An exact, case-sensitive match on the old name. With no match the scene is appended,
        // which is the path a new scene takes.
        int i = all.FindIndex(x => x.Name == _scene.Name);
        var updated = new Scene(newName, stationName, stationUrl, members);
        if (i >= 0) all[i] = updated; else all.Add(updated);
        // The whole list, with this scene replaced or appended, is passed to Save before the page
        // closes.
        SceneStore.Save(all);
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Sets Theme colors on the page and its named controls. Room rows take their Theme colors
    /// directly in BuildRoomRow.
    /// </summary>
    private void ApplyTheme()
    {
        BackgroundColor = Theme.Background;
        RootGrid.BackgroundColor = Theme.Background;
        Footer.BackgroundColor = Theme.Background;
        FooterRule.Color = Theme.SurfaceLight;
        BackBtn.TextColor = Theme.Text;
        TitleLabel.TextColor = Theme.Text;
        NameHeader.TextColor = Theme.TextMuted;
        StationHeader.TextColor = Theme.TextMuted;
        RoomsHeader.TextColor = Theme.TextMuted;
        RoomsHint.TextColor = Theme.DimText;
        NameEntry.TextColor = Theme.Text;
        NameEntry.BackgroundColor = Theme.Surface;
        StationPicker.TextColor = Theme.Text;
        StationPicker.TitleColor = Theme.TextMuted;
        StationPicker.BackgroundColor = Theme.Surface;
        PoweredLabel.TextColor = Theme.DimText;
    }
}
