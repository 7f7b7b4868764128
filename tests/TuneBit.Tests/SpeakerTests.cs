/*
 * Runs the main screen against three speakers started by Speakers.Start, one of them on Bluetooth,
 * which the app finds by scanning. Scanned waits for the reachable count and for every speaker to
 * have a listener from the app, so later changes made through Home reach the screen. Tests then
 * act either through the phone or directly on Home and BoseService. They check both the rendered
 * cards and each speaker's own state through Home.State. Known builds the Speaker value a scan
 * yields, for tests that drive BoseService themselves.
 */
using SoundTouchStandIn;

namespace TuneBit.Tests;

/// <summary>
/// The main screen's speaker jobs against stand-in speakers: Keuken, Slaapkamer (on Bluetooth)
/// and Woonkamer, all answering the scan.
/// </summary>
public class SpeakerTests : PhoneTest
{
    protected readonly Speakers Home = Speakers.Start("Woonkamer", "Keuken", "Slaapkamer:BLUETOOTH").Result;

    /// <summary>The speaker as the app's scan knows it.</summary>
    protected Speaker Known(string name)
    {
        var s = Home.State(name);
        // The MAC passed is the speaker's DeviceId, and the control URL uses port 8091 on its IP,
        // the same shape Cached uses.
        return new(name, "SoundTouch 10", s.Ip, s.DeviceId, $"http://{s.Ip}:8091/AVTransport/Control");
    }

    protected Phone Scanned(int reachable = 3)
    {
        var phone = Launch();
        // The default of 3 is the number of speakers Home starts with.
        phone.Wait($"{reachable} speaker(s) bereikbaar");
        // The reachable count alone does not show that the app has subscribed, so this wait lets
        // later changes on Home reach the screen.
        Until(() => Home.All.All(s => Home.Listeners(s.Name) > 0), "the app listening to every speaker");
        return phone;
    }

    public override void Dispose()
    {
        // The phones are stopped first, through the base, and only then the speakers they talk to.
        base.Dispose();
        Home.Dispose();
    }

    [Fact]
    public void The_scan_lists_the_answering_speakers_first_and_a_missing_one_is_forgotten_after_confirming()
    {
        SpeakerStore.Save(new() { Cached("Zolder", 1) });
        var phone = Scanned();
        var screen = phone.Screen();
        // Takes each name's position on the screen; the positions must be ascending, so found
        // speakers come alphabetically and the cached Zolder, with its not-found mark, comes last.
        var order = new[] { "Keuken", "Slaapkamer", "Woonkamer", "Zolder", "niet gevonden" }.Select(n => screen.IndexOf(n)).ToList();
        Assert.Equal(order.Order(), order);
        // A missing name gives -1, which could still look ordered, hence this separate check.
        Assert.DoesNotContain(-1, order);

        Assert.Contains("'Zolder' uit de lijst verwijderen?", phone.Tap("Verwijderen"));
        Assert.Contains("Zolder", phone.Answer("Annuleer"));
        phone.Tap("Verwijderen");
        Assert.DoesNotContain("Zolder", phone.Answer("Verwijderen"));
        Reload();
        // Three remain: the scanned speakers were stored too, and Zolder is gone.
        Assert.Equal(3, SpeakerStore.Load().Count);
    }

    [Fact]
    public void Refresh_finds_a_speaker_that_came_on_after_the_first_scan()
    {
        var phone = Scanned();
        Home.Add("Badkamer").Wait();
        phone.Tap("↻");
        // Badkamer comes on only after the first scan, so it can appear only through the refresh.
        Assert.Contains("Badkamer", phone.Wait("4 speaker(s) bereikbaar"));
    }

    [Fact]
    public void A_saved_station_tapped_on_a_selected_speaker_plays_there()
    {
        StationStore.Save(new() { Jazz, Nieuws });
        var phone = Scanned();
        phone.Tap("Keuken");
        phone.Tap("Nieuws 24");
        Assert.Contains("(● | Keuken | speelt: Nieuws 24)", phone.Wait("speelt: Nieuws 24"));
        var keuken = Home.State("Keuken");
        // The speaker itself must hold the stream URL and title and be out of standby, not just
        // the card.
        Assert.Equal((Nieuws.Url, "Nieuws 24", false), (keuken.StreamUri, keuken.Title, keuken.Standby));
    }

    [Fact]
    public void Stopping_a_solo_speaker_a_member_and_a_master()
    {
        Home.Play("Woonkamer", Jazz.Url, Jazz.Name);
        Home.Play("Keuken", Jazz.Url, Jazz.Name);
        // Woonkamer is made master and Keuken its member before launch, so the app first sees an
        // existing zone.
        BoseService.SetZone(Known("Woonkamer"), new() { Known("Keuken") }).Wait();
        var phone = Scanned();

        phone.Wait("via Bluetooth");
        phone.Tap("Slaapkamer");
        phone.Tap("Slaapkamer stoppen");
        Until(() => Home.State("Slaapkamer").Standby, "Slaapkamer in standby");

        // Stopping a member must put only that speaker in standby and take it out of the zone
        // while its master keeps playing.
        phone.Wait("luistert mee met Woonkamer");
        phone.Tap("Keuken");
        phone.Tap("Keuken stoppen");
        Until(() => Home.State("Keuken").Standby, "Keuken in standby");
        Assert.Equal((false, null), (Home.State("Woonkamer").Standby, Home.State("Keuken").ZoneMaster));

        // The zone is rebuilt because stopping Keuken took it out.
        BoseService.SetZone(Known("Woonkamer"), new() { Known("Keuken") }).Wait();
        phone.Tap("Woonkamer");
        phone.Tap("Woonkamer stoppen");
        // Stopping the master must leave every speaker in standby with no zone left.
        Until(() => Home.All.All(s => s.Standby && s.ZoneMaster == null), "the zone in standby");
    }

    [Fact]
    public void Stop_all_stops_every_playing_speaker()
    {
        Home.Play("Woonkamer", Jazz.Url, Jazz.Name);
        Home.Play("Keuken", Nieuws.Url, Nieuws.Name);
        var phone = Scanned();
        foreach (var shown in new[] { "speelt: Nieuws 24", "speelt: Jazz FM", "via Bluetooth" }) phone.Wait(shown);
        phone.Tap("Stop alles");
        Until(() => Home.All.All(s => s.Standby), "every speaker in standby");
    }

    [Fact]
    public void Listening_along_joins_the_target_zone_new_or_existing()
    {
        StationStore.Save(new() { Jazz });
        Home.Play("Woonkamer", Jazz.Url, Jazz.Name);
        var phone = Scanned();
        phone.Wait("speelt: Jazz FM");
        phone.Tap("Keuken");
        // From Keuken's panel, the dash entry listens along with the speaker playing Jazz FM,
        // which forms a new zone under Woonkamer.
        phone.Tap("— Jazz FM");
        var screen = phone.Wait("luistert mee met Woonkamer");
        Assert.Contains("(● | Woonkamer | speelt: Jazz FM (+1 luisteren mee))", phone.Wait("(+1 luisteren mee)"));
        Assert.Contains("(● | Keuken | luistert mee met Woonkamer)", screen);

        phone.Tap("Slaapkamer");
        phone.Tap("— Jazz FM");
        phone.Wait("(+2 luisteren mee)");
        var master = Home.State("Woonkamer").DeviceId;
        // The second joiner lands in the existing zone, so both point at Woonkamer's device id.
        Assert.Equal(new[] { master, master }, new[] { "Keuken", "Slaapkamer" }.Select(n => Home.State(n).ZoneMaster));
    }

    [Fact]
    public void The_slider_sets_the_volume_and_follows_the_speaker()
    {
        var phone = Scanned();
        phone.Set("Keuken", 55);
        Until(() => Home.State("Keuken").Volume == 55, "volume 55");
        // A change made on the speaker must show on the slider, proving that the screen follows
        // the speaker live.
        Home.SetVolume("Keuken", 12);
        Assert.Contains("schuif 12", phone.Wait("schuif 12"));
    }

    [Fact]
    public void Cards_show_what_the_speakers_play_from_the_start_and_live_and_a_bluetooth_one_is_not_offered()
    {
        StationStore.Save(new() { Jazz });
        Home.Play("Woonkamer", Jazz.Url, Jazz.Name);
        var phone = Scanned();
        phone.Wait("via Bluetooth");
        var screen = phone.Wait("(● | Woonkamer | speelt: Jazz FM)");
        // Keuken is idle and shows only its name.
        Assert.Contains("(● | Keuken)", screen);
        Assert.Contains("(● | Slaapkamer | via Bluetooth)", screen);

        Home.Play("Keuken", "http://127.0.0.1:8095/stream/elders", "Radio Elders");
        phone.Wait("(● | Keuken | speelt: Radio Elders)");
        Home.Standby("Woonkamer");
        phone.Wait("(● | Woonkamer)");
        phone.Tap("Woonkamer");
        // The listen-along list opened from Woonkamer must not offer the Bluetooth speaker.
        Assert.DoesNotContain("— via Bluetooth", phone.Wait("luister mee met"));
    }

    [Fact]
    public void Renaming_keeps_the_nickname_and_an_empty_name_gives_the_own_name_back()
    {
        var phone = Scanned();
        Assert.Contains("Geef 'Keuken' een eigen naam", phone.Tap("✎ Keuken"));
        // Keuken gets a nickname, which is checked again after a restart.
        phone.Answer("Kookhoek");
        phone.Wait("Kookhoek");
        phone.Stop();

        phone = Launch();
        Assert.Contains("(● | Kookhoek)", phone.Screen());
        phone.Tap("✎ Kookhoek");
        // An empty answer drops the nickname, and the card shows the speaker's own name again.
        Assert.Contains("(● | Keuken)", phone.Answer(""));
    }

    [Fact]
    public void A_scene_starts_from_the_star_and_its_overlay_closes_on_back_and_on_a_background_tap()
    {
        var phone = Scanned();
        // With no stored scenes there is no star button.
        Assert.DoesNotContain("[★]", phone.Screen());
        phone.Stop();

        SceneStore.Save(new() { new("Ochtend", Jazz.Name, Jazz.Url, new() { new(Known("Woonkamer").Mac, 40), new(Known("Keuken").Mac, 25) }) });
        phone = Scanned();
        Assert.Contains("Kies een scene", phone.Tap("★"));
        phone.Back();
        Until(() => !phone.Screen().Contains("Kies een scene"), "closed on back");
        phone.Tap("★");
        // Tapping the overlay's title text counts as the background tap here.
        phone.Tap("Kies een scene");
        Until(() => !phone.Screen().Contains("Kies een scene"), "closed on a background tap");

        phone.Tap("★");
        phone.Tap("Ochtend");
        phone.Wait("Scene 'Ochtend' speelt.");
        var (woonkamer, keuken) = (Home.State("Woonkamer"), Home.State("Keuken"));
        Assert.Equal((false, Jazz.Url, 40), (woonkamer.Standby, woonkamer.StreamUri, woonkamer.Volume));
        // Woonkamer, the scene's first member, plays the stream at 40, and Keuken joins its zone
        // at 25.
        Assert.Equal((woonkamer.DeviceId, 25), (keuken.ZoneMaster, keuken.Volume));
    }

    [Fact]
    public void Coming_back_to_the_front_refreshes_the_screen()
    {
        var phone = Scanned();
        // Resume gives the screen after the app returns to the front, which must show a refreshed
        // time.
        Assert.Contains("Bijgewerkt om", phone.Resume());
    }

    [Fact]
    public void XRay_opens_the_speakers_nerd_stats()
    {
        // Switched on before launch so that the cards carry the info button.
        XRayMode.IsOn = true;
        Home.Play("Woonkamer", Jazz.Url, Jazz.Name);
        BoseService.SetZone(Known("Woonkamer"), new() { Known("Keuken") }).Wait();
        var phone = Scanned();
        phone.Wait("(+1 luisteren mee)");
        phone.Tap("ⓘ (+1 luisteren mee)");
        var stats = phone.Wait("verbonden (gabbo, poort 8080)");
        // Labels are padded so that values line up; the role line counts Keuken as the one
        // listener.
        foreach (var line in new[] { "IP            127.0.0.2", $"MAC           {Known("Woonkamer").Mac}", "Firmware      27.0.6.46330.5043500", "Module        sm2",
                                     "Status        PLAY_STATE", $"Stream        {Jazz.Url}", "Rol           baas (+1 luistert mee)" })
            Assert.Contains(line, stats);
    }
}
