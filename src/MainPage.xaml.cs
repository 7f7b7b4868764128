namespace TuneBitsApp;

public partial class MainPage : ContentPage
{
    // Speaker data and UI refs live as fields; cards get rebuilt by RenderSpeakers().
    class SpeakerUi
    {
        public Label Dot, NowPlaying;
        public Slider Volume;
    }
    readonly Dictionary<string, SpeakerUi> _ui = new();
    readonly Dictionary<string, bool> _playing = new();   // mac -> currently playing
    readonly Dictionary<string, string> _nowName = new(); // mac -> playing station name
    readonly Dictionary<string, string> _nowUrl = new();  // mac -> playing stream url
    // mac -> (role, masterName, followerCount) from the speaker's ZoneMember list
    // (GetGroup). Lets the card show WHO a speaker is grouped with and read
    // "luistert mee met X" instead of doubling up the station.
    readonly Dictionary<string, (string role, string masterName, int followers)> _group = new();
    readonly List<SpeakerMonitor> _monitors = new();
    readonly HashSet<string> _reachable = new(); // macs that answered the scan

    List<Speaker> _speakers;
    List<Station> _stations;
    enum StatusKind { Info, Success, Error }
    Dictionary<string, string> _nick = NickStore.Load();
    string _selectedMac;
    bool _scanned;
    bool _resumeHooked;

    // Latest surprise hit per speaker - drives the "save radio station" block.
    readonly Dictionary<string, SearchHit> _surpriseHit = new();

    public MainPage()
    {
        InitializeComponent();
        _stations = StationStore.Load();
        _speakers = SpeakerStore.Load(); // cached home speakers, shown right away
        // Seed with every saved speaker so they show instantly, before a
        // rescan finishes.
        foreach (var s in _speakers) _reachable.Add(s.Mac);
        ApplyTheme();
        RenderSpeakers();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Window is not available in the constructor, so the resume handler is attached here,
        // once.
        if (!_resumeHooked && Window != null)
        {
            _resumeHooked = true;
            Window.Resumed += OnWindowResumed;
        }
        // Only the first appearance scans. Later appearances just re-theme and re-render, which
        // also restarts the monitors stopped in OnDisappearing.
        if (!_scanned)
        {
            _scanned = true;
            await Scan();
        }
        else
        {
            // Coming back from Settings - pick up theme changes.
            ApplyTheme();
            RenderSpeakers();
        }
        RefreshScenesButton();
    }

    void OnWindowResumed(object sender, EventArgs e)
    {
        ApplyTheme();
        RenderSpeakers();
        RefreshScenesButton();
        Status($"Bijgewerkt om {DateTime.Now:HH:mm:ss}");
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The monitors stay off while another page is on top and are restarted by the next render.
        StopMonitors();
    }

    // ---------- Scan / refresh ----------

    async Task Scan()
    {
        Status("Speakers zoeken...");
        try
        {
            var found = await BoseService.FindSpeakers();
            // Rebuild reachability from THIS scan only, so speakers that
            // stopped answering get greyed out on refresh - not just newly
            // discovered ones being added.
            _reachable.Clear();
            foreach (var s in found) _reachable.Add(s.Mac);
            // Speakers found this scan come first, followed by cached speakers that did not
            // answer. Cached speakers are never dropped here; only ForgetSpeaker removes them.
            var keep = new List<Speaker>(found);
            foreach (var s in _speakers)
                if (!_reachable.Contains(s.Mac)) keep.Add(s);
            // When both the scan and the cache are empty, the saved list is left untouched.
            if (keep.Count > 0)
            {
                _speakers = keep;
                SpeakerStore.Save(_speakers);
            }
            var n = _reachable.Count;
            Status(n == 0 ? "Geen speakers bereikbaar." : $"{n} speaker(s) bereikbaar",
                n == 0 ? StatusKind.Info : StatusKind.Success);
        }
        catch (Exception ex) { Status("Fout: " + ex.Message, StatusKind.Error); }
        RenderSpeakers();
    }

    async void OnRefresh(object sender, EventArgs e) => await Scan();

    async void OnMenu(object sender, EventArgs e)
    {
        // The settings page gets the same list instances, so its edits are what OnStationsChanged
        // saves.
        var page = new SettingsPage(_stations, _speakers, OnStationsChanged);
        await Navigation.PushAsync(page);
    }

    void OnStationsChanged()
    {
        StationStore.Save(_stations);
        RenderSpeakers();
    }

    // ---------- Status ----------

    int _statusGen; // bumps every Status() call so a newer message always wins

    // Auto-dismiss: success/error messages clear themselves so the bar isn't
    // stuck in an "active" state. Scanning messages (ending with "...") stay
    // until the next status replaces them.
    void Status(string text, StatusKind kind = StatusKind.Info)
    {
        // Each call takes a new generation. A pending HideAfter from an earlier call sees a
        // mismatch and leaves the newer message alone.
        var gen = ++_statusGen;
        StatusText.Text = text;
        StatusBanner.BackgroundColor = kind switch
        {
            StatusKind.Success => Theme.Success,
            StatusKind.Error => Theme.Error,
            _ => Theme.SurfaceLight,
        };
        StatusText.TextColor = kind == StatusKind.Info ? Theme.Text : Colors.White;

        if (text.TrimEnd().EndsWith("..."))
            return; // in-progress: no auto-dismiss

        // Errors stay for 6 seconds and other messages for 3. The task is not awaited so Status
        // returns at once.
        _ = HideAfter(gen, kind == StatusKind.Error ? 6000 : 3000);
    }

    async Task HideAfter(int gen, int ms)
    {
        await Task.Delay(ms);
        // For example, message A shown at 0 s and message B at 1 s: A's timer fires at 3 s, sees a
        // newer generation and returns, and B clears at 4 s.
        if (gen != _statusGen) return;
        StatusText.Text = "";
        StatusBanner.BackgroundColor = Colors.Transparent;
    }

    // ---------- Theming ----------

    void ApplyTheme()
    {
        BackgroundColor = Theme.Background;
        RootGrid.BackgroundColor = Theme.Background;
        Footer.BackgroundColor = Theme.Background;
        FooterRule.Color = Theme.SurfaceLight;
        TitleLabel.TextColor = Theme.Text;
        SubtitleLabel.TextColor = Theme.TextMuted;
        RefreshBtn.TextColor = Theme.TextMuted;
        ScenesBtn.TextColor = Theme.Accent;
        MenuBtn.TextColor = Theme.Text;
        SpeakersHeader.TextColor = Theme.TextMuted;
        PoweredLabel.TextColor = Theme.DimText;
        StopAllBtn.BackgroundColor = Theme.SurfaceLight;
        StopAllBtn.TextColor = Theme.Text;
    }

    // ---------- Playback actions ----------

    async void OnStopAll(object sender, EventArgs e)
    {
        foreach (var sp in _speakers)
        {
            if (!_reachable.Contains(sp.Mac)) continue;
            var playing = _playing.TryGetValue(sp.Mac, out var p) && p;
            var grouped = _group.TryGetValue(sp.Mac, out var gr)
                          && (gr.role == "master" || gr.role == "member");
            // StopOne handles both roles: a master powers the whole zone
            // off, a member just leaves.
            if (!playing && !grouped) continue;
            // Members are skipped because StopOne on their master powers off the whole zone.
            if (grouped && gr.role == "member") continue; // covered via its master
            // A failure on one speaker is ignored so the remaining speakers still get stopped.
            try { await StopOne(sp); } catch { }
        }
        _selectedMac = null;
        RenderSpeakers();
        Status("Alles gestopt.");
    }

    // Play a station on the selected speaker only. A speaker that is a
    // member of a Bose group leaves that group first.
    async Task PlayStationOn(Speaker sp, Station st, bool keepPanelOpen = false)
    {
        Status(st.Name + " starten...");
        var info = await BoseService.GetZoneInfo(sp, _speakers);
        if (info.Role == "member" && info.Master != null)
            await BoseService.RemoveFromGroup(info.Master, sp);
        var code = await BoseService.PlayOnSelection(new List<Speaker> { sp }, st.Url, st.Name);
        // Only a status string beginning with "200" counts as success. On failure _playing is set
        // false and the previous _nowName entry is kept.
        var ok = code.StartsWith("200");
        _playing[sp.Mac] = ok;
        if (ok) _nowName[sp.Mac] = st.Name;
        // The surprise info is dropped before playing. SurpriseMe stores the new hit only after
        // this returns, so the block shows the new station and not the previous one.
        _surpriseHit.Remove(sp.Mac); // old surprise info is stale now
        // SurpriseMe passes true so the card stays expanded after the station starts.
        if (!keepPanelOpen) _selectedMac = null; // collapse the panel
        RenderSpeakers();
        Status(ok ? $"{DisplayName(sp)}: {st.Name}" : st.Name + ": " + code,
               ok ? StatusKind.Success : StatusKind.Error);
    }

    async Task StopOne(Speaker sp)
    {
        var info = await BoseService.GetZoneInfo(sp, _speakers);
        if (info.Role == "member" && info.Master != null)
        {
            // In a Bose group: leave it, the rest keep playing.
            await BoseService.RemoveFromGroup(info.Master, sp);
            _playing[sp.Mac] = false;
            Status(DisplayName(sp) + " uit.");
        }
        else if (info.Role == "master")
        {
            // A Bose zone: power off the MASTER, which stops the whole zone
            // at once.
            await BoseService.Power(sp.Ip);
            _playing[sp.Mac] = false;
            // The zone's members are marked stopped together with the master.
            foreach (var m in info.Members) _playing[m.Mac] = false;
            Status(DisplayName(sp) + " (groep) uit.");
        }
        else
        {
            await BoseService.Power(sp.Ip); // solo speaker, no ZoneMember info
            _playing[sp.Mac] = false;
            Status(DisplayName(sp) + " uit.");
        }
        _selectedMac = null;
        RenderSpeakers();
    }

    void SelectSpeaker(Speaker sp)
    {
        _selectedMac = _selectedMac == sp.Mac ? null : sp.Mac;
        RenderSpeakers();
    }

    // "Luister mee": join the target's group. If the master already leads a
    // Bose zone, the joiner is added to it (AddToGroup); otherwise a new zone
    // is set up on the master (SetZone).
    async Task JoinGroup(Speaker joiner, Speaker target, string stationName)
    {
        Status(DisplayName(joiner) + " sluit aan...");
        // If the target is a follower, merge the whole zone onto its master.
        var tz = await BoseService.GetZoneInfo(target, _speakers);
        // A member target is resolved to its master, so the joiner always attaches to the zone
        // leader.
        var master = tz.Role == "member" && tz.Master != null ? tz.Master : target;

        // Unhook the joiner from its own group first.
        var jinfo = await BoseService.GetZoneInfo(joiner, _speakers);
        // A joiner that leads a zone drops each of its followers before it joins another zone.
        if (jinfo.Role == "master")
            foreach (var m in jinfo.Members)
                await BoseService.RemoveFromGroup(joiner, m);

        // Existing Bose zone -> add the joiner; otherwise found the group.
        string code;
        // The master's role is queried again after resolution. AddToGroup is used only when it
        // already leads a zone; otherwise SetZone builds a new zone with just the joiner.
        var mz = await BoseService.GetZoneInfo(master, _speakers);
        if (mz.Role == "master")
            code = await BoseService.AddToGroup(master, joiner);
        else
            code = await BoseService.SetZone(master, new List<Speaker> { joiner });
        var ok = code.StartsWith("200");
        _playing[joiner.Mac] = ok;
        // A blank station name leaves the joiner's previous name in place.
        if (ok && !string.IsNullOrWhiteSpace(stationName)) _nowName[joiner.Mac] = stationName;
        _selectedMac = null;
        RenderSpeakers();
        Status(ok ? DisplayName(joiner) + " luistert mee."
                 : $"aansluiten mislukt: {code}  (baas={DisplayName(master)})",
               ok ? StatusKind.Success : StatusKind.Error);
    }

    // ---------- Scenes ----------

    // One-tap entry to the whole house: start a scene from anywhere on the
    // home screen. Only scenes the current setup can actually run.
    void RefreshScenesButton()
    {
        // The scene store is read again on every call.
        ScenesBtn.IsVisible = SceneStore.Load().Any(SceneStore.IsPlayable);
    }

    void OnScenes(object sender, EventArgs e)
    {
        var playable = SceneStore.Load().Where(SceneStore.IsPlayable).ToList();
        // The button is visible only when a playable scene exists. The list is re-read here
        // because the store may have changed since.
        if (playable.Count == 0) return;
        ShowSceneOverlay(playable);   // the frosted card
    }

    // ---------- Frosted scene overlay ----------

    async void ShowSceneOverlay(List<Scene> scenes)
    {
        SceneOverlayList.Children.Clear();
        foreach (var sc in scenes)
            SceneOverlayList.Children.Add(BuildSceneOverlayRow(sc));

        // Theme colours are applied every time the overlay opens.
        SceneOverlayCard.Stroke = Theme.Border;
        SceneOverlayCard.BackgroundColor = Theme.Surface;
        SceneOverlayTitle.TextColor = Theme.TextMuted;
        SceneOverlayRule.Color = Theme.SurfaceLight;

        SceneOverlay.IsVisible = true;
        // Opacity is reset to 0 so each opening fades in from fully transparent.
        SceneOverlay.Opacity = 0;
        await SceneOverlay.FadeTo(1, 150);
    }

    async void HideSceneOverlay()
    {
        await SceneOverlay.FadeTo(0, 100);
        SceneOverlay.IsVisible = false;
    }

    void OnSceneOverlayBackgroundTap(object sender, TappedEventArgs e) => HideSceneOverlay();

    protected override bool OnBackButtonPressed()
    {
        // While the overlay is open, the back button only closes it.
        if (SceneOverlay.IsVisible)
        {
            HideSceneOverlay();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    View BuildSceneOverlayRow(Scene sc)
    {
        // The first member's cached speaker name is used, not its nickname. "?" is shown when the
        // scene has no members or the mac is unknown.
        var first = sc.Members.Count > 0
            ? _speakers.FirstOrDefault(s => s.Mac == sc.Members[0].SpeakerMac)?.Name ?? "?"
            : "?";
        // For example, three members give "(+2 luistert mee)" and one member gives no suffix.
        var more = Math.Max(0, sc.Members.Count - 1);
        string sub = more == 0 ? $"{sc.StationName} - {first}"
                               : $"{sc.StationName} - {first} (+{more} luistert mee)";

        var nameLbl = new Label
        {
            Text = sc.Name,
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Text,
        };

        var subLbl = new Label
        {
            Text = sub,
            FontSize = 12,
            TextColor = Theme.TextMuted,
        };

        var col = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(12, 12) };
        col.Children.Add(nameLbl);
        col.Children.Add(subLbl);

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            // The fade-out is not awaited, so the scene starts while the overlay closes.
            HideSceneOverlay();
            await ActivateScene(sc);
        };
        col.GestureRecognizers.Add(tap);

        return col;
    }

    async Task ActivateScene(Scene scene)
    {
        // Only members that are known speakers and answered the last scan
        // take part.
        var members = scene.Members
            .Select(m => (m, sp: _speakers.FirstOrDefault(x => x.Mac == m.SpeakerMac)))
            .Where(t => t.sp != null && _reachable.Contains(t.sp.Mac))
            .Select(t => (t.m, sp: t.sp!)).ToList();
        if (members.Count == 0)
        {
            Status("Scene: geen bereikbare speakers.", StatusKind.Error);
            return;
        }

        Status($"Scene '{scene.Name}' starten...");
        var station = new Station(scene.StationName, scene.StationUrl);
        // The first reachable member in the scene's order becomes the master. The rest join it in
        // list order.
        var masterSp = members[0].sp;

        // Wake the master first, then start the station on it and let the
        // other members join its group.
        try { await BoseService.Power(masterSp.Ip); } catch { }
        // A short pause after the power call, before the station is started on the master.
        await Task.Delay(300);

        await PlayStationOn(masterSp, station);
        for (int i = 1; i < members.Count; i++)
        {
            var sp = members[i].sp;
            await JoinGroup(sp, masterSp, scene.StationName);
        }

        // Volumes are set only after every member has joined, one speaker at a time. A failure on
        // one does not stop the rest.
        foreach (var (m, sp) in members)
        {
            try { await BoseService.Volume(sp.Ip, m.Volume); } catch { }
        }
        // This overwrites the per-speaker statuses that PlayStationOn and JoinGroup showed along
        // the way, but only when every member plays.
        if (members.All(t => _playing[t.sp.Mac]))
            Status($"Scene '{scene.Name}' speelt.", StatusKind.Success);
    }

    // ---------- Verras me ("surprise me") ----------

    // Other speakers currently playing (excluding the one that's selected),
    // so you can drop in on another room's station.
    List<(Speaker rep, string station, int count)> PlayingStreamsExcept(Speaker sp)
    {
        var result = new List<(Speaker, string, int)>();
        // Dedupe by station name (case-insensitive).
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in _speakers)
        {
            if (p.Mac == sp.Mac) continue;
            if (!_reachable.Contains(p.Mac)) continue;
            if (!_playing.GetValueOrDefault(p.Mac)) continue;
            var station = _nowName.GetValueOrDefault(p.Mac, "");
            // State-marker names and blank names are never offered as a station to join.
            if (string.IsNullOrWhiteSpace(station) || IsStateOnly(station)) continue;
            if (seenNames.Contains(station)) continue;   // same station name already listed
            seenNames.Add(station);
            // Tel alle bereikbare speakers die exact deze zender spelen.
            var total = _speakers.Count(s => _reachable.Contains(s.Mac)
                        && _playing.GetValueOrDefault(s.Mac)
                        && _nowName.GetValueOrDefault(s.Mac, "") == station);
            result.Add((p, station, total));
        }
        return result;
    }

    void RenderSpeakers()
    {
        // Each render stops every monitor and starts fresh ones, reseeding each reachable speaker.
        // So every RenderSpeakers call costs one state request and one zone request per reachable
        // speaker. The monitors must be stopped first because their handlers write into _ui
        // entries that are cleared and rebuilt here.
        StopMonitors();
        _ui.Clear();
        SpeakerList.Children.Clear();

        if (_speakers.Count == 0)
        {
            SpeakerList.Children.Add(new Label
            {
                Text = "Geen speakers gevonden.",
                FontSize = 13,
                TextColor = Theme.TextMuted,
            });
            return;
        }

        // Reachable speakers first, greyed off-network ones at the bottom;
        // stable sorts keep the cached order inside each group.
        foreach (var sp in _speakers.OrderBy(sp => _reachable.Contains(sp.Mac) ? 0 : 1).ToList())
            SpeakerList.Children.Add(BuildSpeakerCard(sp));

        StartMonitors();
    }

    /// <summary>
    /// A blank nickname is ignored in favour of the speaker's own name.
    /// </summary>
    string DisplayName(Speaker sp)
        => _nick.TryGetValue(sp.Mac, out var n) && !string.IsNullOrWhiteSpace(n) ? n : sp.Name;

    View BuildSpeakerCard(Speaker sp)
    {
        var reachable = _reachable.Contains(sp.Mac);
        // An unreachable speaker never counts as playing or selected, whatever the dictionaries
        // hold.
        var playing = reachable && _playing.GetValueOrDefault(sp.Mac);
        var selected = reachable && sp.Mac == _selectedMac;

        var dot = new Label
        {
            Text = "●",
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center,
            TextColor = playing ? Theme.Success : Theme.DimText,
        };

        var name = new Label
        {
            Text = DisplayName(sp),
            FontSize = 17,
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = playing ? FontAttributes.Bold : FontAttributes.None,
            TextColor = reachable ? (playing ? Theme.Text : Theme.TextMuted) : Theme.DimText,
        };

        // Potlood-icoontje naast de naam: hernoemen.
        var renameBtn = new Button
        {
            Text = "✎",
            FontSize = 13,
            WidthRequest = 34, HeightRequest = 30, Padding = 0,
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.DimText,
            VerticalOptions = LayoutOptions.Center,
        };
        renameBtn.Clicked += async (_, _) => await RenameSpeaker(sp);

        var nameRow = new HorizontalStackLayout { Spacing = 8, Children = { dot, name, renameBtn } };

        // Live "speelt X" label; populated by SpeakerMonitor / status seed.
        var npText = CardStatusLabel(sp.Mac);
        // The line is visible only while playing and when there is text to show.
        var nowPlaying = new Label
        {
            Text = npText,
            FontSize = 15,
            TextColor = Theme.TextMuted,
            IsVisible = playing && !string.IsNullOrEmpty(npText),
        };

        View missingCard;
        // Off-network cards get no tap, no volume slider and no _ui entry, so monitor updates
        // never reach them.
        if (!reachable)
        {
            nowPlaying.Text = "niet gevonden";
            nowPlaying.TextColor = Theme.DimText;
            nowPlaying.IsVisible = true;

            var forget = new Button
            {
                Text = "Verwijderen",
                FontSize = 12,
                Padding = new Thickness(10, 4),
                BackgroundColor = Theme.SurfaceLight,
                TextColor = Theme.Text,
                HorizontalOptions = LayoutOptions.Start,
            };
            forget.Clicked += async (_, _) => await ForgetSpeaker(sp);

            var missingCol = new VerticalStackLayout { Spacing = 8, Children = { nameRow, nowPlaying, forget } };

            missingCard = new Border
            {
                Stroke = Theme.Border,
                StrokeThickness = 1,
                BackgroundColor = Theme.Surface,
                Padding = 14,
                Opacity = 0.55,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Content = missingCol,
            };
            // Off-network cards never expand, even while selected.
            return WrapWithXRay(missingCard, sp);
        }

        // Volume control, kept on every reachable card; the track colours
        // follow the name's text colour.
        var volume = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = 30,
            MinimumTrackColor = playing ? Theme.Text : Theme.TextMuted,
            MaximumTrackColor = Theme.SurfaceLight,
            ThumbColor = playing ? Theme.Text : Theme.TextMuted,
        };
        // The volume is sent only when a drag ends. Values set by the monitor or by SeedState do
        // not fire DragCompleted, so they are never echoed back to the speaker.
        volume.DragCompleted += async (_, _) => await BoseService.Volume(sp.Ip, (int)volume.Value);

        // Only reachable cards are registered, and this map is rebuilt on every render.
        _ui[sp.Mac] = new SpeakerUi { Dot = dot, NowPlaying = nowPlaying, Volume = volume };

        var cardCol = new VerticalStackLayout { Spacing = 8, Children = { nameRow, nowPlaying } };

        // Tapping ANY speaker selects it (selection mode); actions live here too.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => SelectSpeaker(sp);
        cardCol.GestureRecognizers.Add(tap);

        var col = new VerticalStackLayout { Spacing = 8, Children = { cardCol } };

        // "Verras me" result: name + where it's from, plus a button to save
        // the station. Shown above the volume slider so it's the first thing
        // you see after a surprise.
        if (playing && _surpriseHit.TryGetValue(sp.Mac, out var sHit)) // only if NOT already saved
        {
            // The block disappears as soon as the station list holds a URL equal to the hit's
            // under UrlEq.
            var already = _stations.Any(s => UrlEq(s.Url, sHit.Station.Url));
            if (!already) col.Children.Add(BuildSurpriseInfoBlock(sp, sHit));
        }

        col.Children.Add(volume);
        if (selected) col.Children.Add(BuildActionPanel(sp, playing));

        var card = new Border
        {
            Stroke = selected ? Theme.Accent : Theme.Border,
            StrokeThickness = selected ? 2 : 1,
            BackgroundColor = selected ? Theme.SelectedFill : Theme.Surface,
            Padding = 14,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Content = col,
        };

        return WrapWithXRay(card, sp);
    }

    // X-Ray Mode (Settings): wraps a card in a borderless 'i' button that
    // opens that speaker's Nerd Stats - the mode is what switches the
    // diagnostics affordance on, no leftover buttons for anyone who
    // doesn't flick it.
    View WrapWithXRay(View card, Speaker sp)
    {
        // With X-Ray Mode off the card is returned unwrapped.
        if (!XRayMode.IsOn) return card;

        var xray = new Button
        {
            Text = "ⓘ",
            FontSize = 16,
            WidthRequest = 34, HeightRequest = 30, Padding = 0,
            BackgroundColor = Colors.Transparent,
            TextColor = Theme.Accent,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 4, 4, 0),
        };
        xray.Clicked += async (_, _) =>
        {
            // With no group entry the tuple has its default values: null role, null master name
            // and 0 followers.
            _group.TryGetValue(sp.Mac, out var g);
            await Navigation.PushAsync(new NerdStatsPage(sp, DisplayName(sp), g.role, g.masterName, g.followers));
        };

        var grid = new Grid();
        grid.Children.Add(card);
        grid.Children.Add(xray);
        return grid;
    }

    // The actions that live on the *selected* speaker's card: stop, surprise
    // me, join another speaker's station, and the station list.
    View BuildActionPanel(Speaker sp, bool playing)
    {
        var panel = new VerticalStackLayout { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };

        // The stop row is greyed and does not respond to taps while the speaker is not playing.
        panel.Children.Add(MakeActionRow("■", $"{DisplayName(sp)} stoppen", Theme.Error, async () =>
        {
            await StopOne(sp);
        }, playing));

        panel.Children.Add(new Label
        {
            Text = playing ? "of laat je verrassen:" : "laat je verrassen:",
            FontSize = 13,
            TextColor = Theme.TextMuted,
            Margin = new Thickness(2, 4, 0, 0),
        });
        panel.Children.Add(MakeActionRow("🌍", "Verras me (wereldradio)", Theme.Accent, async () =>
        {
            await SurpriseMe(sp);
        }));

        var others = PlayingStreamsExcept(sp);
        if (others.Count > 0)
        {
            panel.Children.Add(new Label
            {
                Text = playing ? "of luister mee met:" : "luister mee met:",
                FontSize = 13,
                TextColor = Theme.TextMuted,
                Margin = new Thickness(2, 4, 0, 0),
            });
            foreach (var (rep, station, count) in others)
            {
                var extra = count > 1 ? $" (+{count - 1})" : "";
                panel.Children.Add(MakeActionRow("+", $"{DisplayName(rep)} — {station}{extra}", Theme.Accent, async () =>
                {
                    await JoinGroup(sp, rep, station);
                }));
            }
        }

        panel.Children.Add(new Label
        {
            Text = playing ? "of een andere zender:" : "start een zender:",
            FontSize = 13,
            TextColor = Theme.TextMuted,
            Margin = new Thickness(2, 4, 0, 0),
        });

        if (_stations.Count == 0)
        {
            panel.Children.Add(new Label
            {
                Text = "Nog geen zenders - tik op ☰ om er toe te voegen.",
                FontSize = 13,
                TextColor = Theme.TextMuted,
            });
            return panel;
        }

        // Scrollable, capped list so a long station library doesn't flood
        // the screen.
        var cv = new CollectionView
        {
            ItemsSource = _stations.ToList(),
            MaximumHeightRequest = 280,
            SelectionMode = Microsoft.Maui.Controls.SelectionMode.None,
            ItemTemplate = new DataTemplate(() =>
            {
                var nameLbl = new Label
                {
                    FontSize = 14,
                    TextColor = Theme.Text,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                };
                nameLbl.SetBinding(Label.TextProperty, "Name");
                var playGlyph = new Label
                {
                    Text = "▶",
                    FontSize = 18,
                    TextColor = Theme.AccentHover,
                    WidthRequest = 30,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalOptions = LayoutOptions.Center,
                };
                var row = new HorizontalStackLayout
                {
                    Spacing = 8,
                    Padding = new Thickness(8, 10),
                    Children = { playGlyph, nameLbl },
                };
                var border = new Border
                {
                    Stroke = Theme.Border,
                    StrokeThickness = 1,
                    BackgroundColor = Theme.Surface,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                    Margin = new Thickness(0, 0, 0, 4),
                    Content = row,
                };
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (s, a) =>
                {
                    // The tapped border's binding context is the Station of that row.
                    if ((s as Element)?.BindingContext is Station st)
                        await PlayStationOn(sp, st);
                };
                border.GestureRecognizers.Add(tap);
                return border;
            }),
        };
        panel.Children.Add(cv);

        return panel;
    }

    // Surprise me: a random RadioBrowser station. Start it, remember it, and
    // show in-app what it is + a way to save it.
    async Task SurpriseMe(Speaker sp)
    {
        Status("een willekeurige zender zoeken...");
        try
        {
            // A null result means no working random station was found.
            var hit = await RadioBrowser.Random();
            if (hit == null)
            {
                Status("Geen werkende willekeurige zender gevonden, probeer opnieuw.", StatusKind.Error);
                return;
            }
            var station = hit.Station;
            await PlayStationOn(sp, station, keepPanelOpen: true);
            if (!_playing[sp.Mac]) return; // PlayStationOn showed the failure
            _surpriseHit[sp.Mac] = hit;
            // The country is shown in parentheses only when it is known.
            var loc = string.IsNullOrWhiteSpace(hit.Country) ? "" : " (" + hit.Country + ")";
            Status($"Verras me: {station.Name}{loc}", StatusKind.Success);
            // This second render is needed because PlayStationOn rendered before _surpriseHit held
            // the new hit.
            RenderSpeakers();
        }
        catch (Exception e) { Status("Verras me mislukt: " + e.Message, StatusKind.Error); }
    }

    // Shown on the surprised speaker's card: what the station is (country /
    // language / tags) and a one-tap save to the own station list.
    View BuildSurpriseInfoBlock(Speaker sp, SearchHit hit)
    {
        var infoParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(hit.Country)) infoParts.Add(hit.Country);
        if (!string.IsNullOrWhiteSpace(hit.Language)) infoParts.Add(hit.Language);
        if (hit.Tags.Count > 0) infoParts.Add(string.Join(", ", hit.Tags));
        // For example, country "NL", language "dutch" and tags [jazz, news] give "NL · dutch ·
        // jazz, news".
        var info = string.Join(" · ", infoParts);

        var col = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(10, 8) };
        if (!string.IsNullOrEmpty(info))
            col.Children.Add(new Label { Text = info, FontSize = 13, TextColor = Theme.TextMuted });

        var saveBtn = new Button
        {
            Text = "+  Bewaren in mijn zenders",
            FontSize = 13,
            HeightRequest = 36,
            Padding = new Thickness(12, 0),
            BackgroundColor = Theme.Accent,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Start,
            CornerRadius = 8,
        };
        saveBtn.Clicked += (_, _) =>
        {
            // A station whose URL is already in the list is not added again. The block is removed
            // either way.
            if (!_stations.Any(s => s.Url == hit.Station.Url))
            {
                _stations.Add(hit.Station);
                StationStore.Save(_stations);
            }
            _surpriseHit.Remove(sp.Mac); // saved -> guard hides the block
            Status($"'{hit.Station.Name}' toegevoegd aan je zenders.", StatusKind.Success);
            RenderSpeakers();
        };
        col.Children.Add(saveBtn);

        return new Border
        {
            Stroke = Theme.Border,
            StrokeThickness = 1,
            BackgroundColor = Theme.Surface,
            Padding = new Thickness(2),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = col,
        };
    }


    View MakeActionRow(string glyph, string text, Color glyphColor, Func<Task> onTap, bool enabled = true)
    {
        var g = new Label
        {
            Text = glyph,
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            TextColor = enabled ? glyphColor : Theme.DimText,
        };
        var t = new Label
        {
            Text = text,
            FontSize = 15,
            VerticalOptions = LayoutOptions.Center,
            TextColor = enabled ? Theme.Text : Theme.DimText,
        };

        var row = new HorizontalStackLayout { Spacing = 10, Children = { g, t } };
        var border = new Border
        {
            Stroke = Theme.Border,
            StrokeThickness = 1,
            BackgroundColor = Theme.Input,
            Padding = new Thickness(12, 9),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = row,
            Opacity = enabled ? 1 : 0.5,
        };
        // Disabled rows get no tap recognizer.
        if (enabled)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await onTap();
            border.GestureRecognizers.Add(tap);
        }
        return border;
    }

    // ---------- Remove / rename speakers ----------

    async Task ForgetSpeaker(Speaker sp)
    {
        if (!await DisplayAlert("Speaker verwijderen",
            $"'{DisplayName(sp)}' uit de lijst verwijderen? Hij verschijnt vanzelf opnieuw als je weer op zijn netwerk bent.",
            "Verwijderen", "Annuleer")) return;

        // The speaker is removed from the cached list only. A later scan adds it back once it
        // answers.
        _speakers.RemoveAll(x => x.Mac == sp.Mac);
        _playing.Remove(sp.Mac);
        _nowName.Remove(sp.Mac);
        _nick.Remove(sp.Mac);
        if (_selectedMac == sp.Mac) _selectedMac = null;
        SpeakerStore.Save(_speakers);
        NickStore.Save(_nick);
        RenderSpeakers();
        Status("Speaker verwijderd.");
    }

    async Task RenameSpeaker(Speaker sp)
    {
        var current = _nick.GetValueOrDefault(sp.Mac, "");
        var answer = await DisplayPromptAsync("Naam wijzigen",
            $"Geef '{sp.Name}' een eigen naam (leeg = standaard):",
            "OK", "Cancel", maxLength: 40, initialValue: current);
        // Null means the prompt was cancelled and the nickname is kept.
        if (answer == null) return; // cancelled
        answer = answer.Trim();
        // Clearing the name removes the nickname, so DisplayName falls back to the speaker's own
        // name.
        if (string.IsNullOrEmpty(answer)) _nick.Remove(sp.Mac);
        else _nick[sp.Mac] = answer;
        NickStore.Save(_nick);
        RenderSpeakers();
    }

    // ---------- Live status / track monitoring ----------

    void StartMonitors()
    {
        // Any remaining monitors are stopped first so a speaker never has two running at once.
        StopMonitors();
        foreach (var sp in _speakers)
        {
            if (!_reachable.Contains(sp.Mac)) continue; // only home speakers send updates
            var mac = sp.Mac;
            // SeedState is not awaited, so the monitor for this speaker starts at once. The seeded
            // state lands later through the dispatcher and can arrive after the monitor's first
            // update.
            SeedState(sp);
            var m = new SpeakerMonitor(sp.Ip);
            m.NowPlaying += (standby, text, location, track) =>
                Dispatcher.Dispatch(() => UpdateNowPlaying(mac, standby, text, location, track));
            m.Volume += vol =>
                Dispatcher.Dispatch(() =>
                {
                    // A negative volume is ignored and the slider keeps its current value. An
                    // update for a speaker without a card is ignored too.
                    if (vol >= 0 && _ui.TryGetValue(mac, out var ui))
                        ui.Volume.Value = vol;
                });
            m.Start();
            _monitors.Add(m);
        }
    }

    void StopMonitors()
    {
        foreach (var m in _monitors) m.Stop();
        _monitors.Clear();
    }

    // Seed reachable speakers with their current state on load so cards
    // don't wait for the next track change. Per speaker: a state request
    // and a zone request.
    async Task SeedState(Speaker sp)
    {
        var (on, text, location, volume) = await BoseService.GetState(sp.Ip);
        var standby = !on;
        var zone = await BoseService.GetZoneInfo(sp, _speakers);
        var role = zone.Role;
        var masterName = zone.Master != null ? DisplayName(zone.Master) : "";
        var followers = zone.Role == "master" ? zone.Members.Count : 0;
        // The results are applied on the dispatcher, so _group, _playing and the card labels are
        // only changed from the UI thread, after both requests have returned.
        Dispatcher.Dispatch(() =>
        {
            // A speaker in standby loses its group entry, so CardStatusLabel stops showing
            // "luistert mee" or follower counts for it.
            if (standby) _group.Remove(sp.Mac);
            else _group[sp.Mac] = (role, masterName, followers);
            UpdateNowPlaying(sp.Mac, standby, text, location, "");
            if (volume >= 0 && _ui.TryGetValue(sp.Mac, out var ui))
                ui.Volume.Value = volume;
        });
    }

    // Names starting with a \u0001 control character are state markers,
    // not programme info.
    static bool IsStateOnly(string name)
        => name.StartsWith("\u0001", StringComparison.Ordinal);

    /// <summary>
    /// Only a single leading marker character is removed.
    /// </summary>
    static string CleanName(string name)
        => name.StartsWith("\u0001", StringComparison.Ordinal) ? name[1..] : name;

    /// <summary>
    /// A marker name is shown as-is without its marker. A plain name gets a prefix, so "Jazz"
    /// becomes "speelt: Jazz". A blank name gives an empty label.
    /// </summary>
    static string NowPlayingLabel(string name) // marker stripped
        => !string.IsNullOrWhiteSpace(name)
            ? (IsStateOnly(name) ? CleanName(name) : "speelt: " + name)
            : "";

    // Card status: own now-playing + live group context from the speaker's
    // ZoneMember list, so no info is doubled.
    string CardStatusLabel(string mac)
    {
        // A member shows only its master's name instead of its own station. A master with
        // followers appends the count, for example "speelt: Jazz (+2 luisteren mee)".
        var np = _nowName.TryGetValue(mac, out var n) ? NowPlayingLabel(n) : "";
        if (!_group.TryGetValue(mac, out var g)) return np;
        if (g.role == "member" && !string.IsNullOrEmpty(g.masterName))
            return "luistert mee met " + g.masterName;
        if (g.role == "master" && g.followers > 0)
            return $"{np} (+{g.followers} luisteren mee)";
        return np;
    }

    void UpdateNowPlaying(string mac, bool standby, string text, string location, string trackText)
    {
        // State is recorded even when no card exists for this mac, so the next render still shows
        // it.
        _playing[mac] = !standby;
        if (standby)
        {
            _nowName.Remove(mac); _nowUrl.Remove(mac); _group.Remove(mac);
            _surpriseHit.Remove(mac); // stale surprise info once back in standby
        }
        else
        {
            // A bookmarked station's name wins over the text the speaker reports. Blank text with
            // no bookmark match becomes "speelt".
            _nowName[mac] = NameForLocation(location) ?? (string.IsNullOrWhiteSpace(text) ? "speelt" : text);
            _nowUrl[mac] = location ?? "";
        }
        // No card means only the dictionaries are updated, for example for an off-network speaker
        // or after a rebuild.
        if (!_ui.TryGetValue(mac, out var ui)) return;
        ui.Dot.TextColor = standby ? Theme.DimText : Theme.Success;
        if (standby) { ui.NowPlaying.IsVisible = false; return; }
        ui.NowPlaying.Text = CardStatusLabel(mac);
        ui.NowPlaying.IsVisible = true;
    }

    // Find a bookmarked station by the stream URL the speaker reports.
    string NameForLocation(string loc)
    {
        // A blank location yields null, so the caller falls back to the reported text.
        if (string.IsNullOrWhiteSpace(loc)) return null;
        return _stations.FirstOrDefault(s => UrlEq(s.Url, loc))?.Name;
    }

    static bool UrlEq(string a, string b) =>
        string.Equals((a ?? "").TrimEnd('?', '/'), (b ?? "").TrimEnd('?', '/'), StringComparison.OrdinalIgnoreCase);
}
