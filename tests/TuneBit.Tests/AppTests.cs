/*
 * Drives the app end to end through a Phone from PhoneTest: each test launches it on the test's
 * data folder, taps and types by visible text, and checks the screen text each action returns.
 * Persistence is checked in one of two ways: stopping the phone and launching again, or calling
 * Reload and reading the stores directly. The scene tests first seed speakers and stations through
 * the stores, so that the editor has rooms and a station list to offer.
 */
namespace TuneBit.Tests;

/// <summary>Start, settings, help and scenes, through the app as the phone starts it.</summary>
public class AppTests : PhoneTest
{
    [Fact]
    public void Starts_on_the_main_page_and_the_scan_ends_with_no_speakers()
    {
        var phone = Launch();
        Assert.Contains("== TuneBit ==", phone.Screen());
        // The title is checked on the first screen, but the scan result is waited for, since it
        // can arrive later.
        var screen = phone.Wait("Geen speakers bereikbaar.");
        Assert.Contains("Geen speakers gevonden.", screen);
    }

    [Fact]
    public void A_chosen_theme_is_applied_at_once_and_opens_the_next_start()
    {
        var phone = Launch();
        // Dark is expected as the ticked theme on a fresh data folder.
        Assert.Contains("[Donker   ✓]", phone.Tap("☰"));
        var screen = phone.Tap("Barbie");
        // The value after the title changes with the theme, so seeing it on the settings screen
        // proves the choice took effect without a restart.
        Assert.Contains("== Instellingen ==  #FFF0F7", screen);
        Assert.Contains("[Barbie   ✓]", screen);
        phone.Stop();

        // A second launch on the same data folder proves the choice was stored and not only held
        // in memory.
        phone = Launch();
        Assert.Contains("== TuneBit ==  #FFF0F7", phone.Screen());
        Assert.Contains("[Barbie   ✓]", phone.Tap("☰"));
    }

    [Fact]
    public void The_XRay_switch_is_kept_and_puts_an_info_button_on_the_cards()
    {
        // One cached speaker gives the main page a card, which is where the info button has to
        // appear.
        SpeakerStore.Save(new() { Cached("Zolder", 1) });
        var phone = Launch();
        Assert.DoesNotContain("[ⓘ]", phone.Screen());
        phone.Tap("☰");
        Assert.Contains("schakelaar aan", phone.Toggle("X-Ray"));
        Assert.Contains("[ⓘ]", phone.Tap("←"));
        phone.Stop();

        phone = Launch();
        Assert.Contains("[ⓘ]", phone.Screen());
        Assert.Contains("schakelaar aan", phone.Tap("☰"));
    }

    [Fact]
    public void Help_opens_the_website_and_the_social_links()
    {
        var phone = Launch();
        phone.Tap("☰");
        phone.Tap("?");
        Assert.Contains("» geopend: https://www.radiostudio.example/", phone.Tap("www.radiostudio.example"));
        Assert.Contains("» geopend: https://www.instagram.com/radiostudio/", phone.Tap("◉"));
    }

    /// <summary>
    /// Shared setup for the scene tests: two cached speakers give two rooms, two stored stations
    /// fill the picker, and the wait makes sure the editor is open before any typing.
    /// </summary>
    Phone OpenNewScene()
    {
        SpeakerStore.Save(new() { Cached("Woonkamer", 1), Cached("Keuken", 2) });
        StationStore.Save(new() { Jazz, Nieuws });
        var phone = Launch();
        phone.Tap("☰");
        phone.Tap("Scenes");
        phone.Tap("Nieuwe scene");
        phone.Wait("Scene bewerken");
        return phone;
    }

    [Fact]
    public void A_new_scene_is_saved_with_its_station_and_rooms()
    {
        var phone = OpenNewScene();
        phone.Type("NAAM", "Ochtend");
        // Index 1 picks the second stored station, Nieuws 24.
        phone.Pick("ZENDER", 1);
        phone.Toggle("Woonkamer");
        phone.Set("Woonkamer", 45);
        // Keuken is switched on without setting a volume, so its saved member below is expected to
        // carry 30.
        phone.Toggle("Keuken");
        phone.Tap("←");
        Assert.Contains("(Ochtend | Nieuws 24 | Woonkamer | Luisteren mee: |   Keuken)", phone.Wait("Ochtend"));

        Reload();
        var scene = Assert.Single(SceneStore.Load());
        Assert.Equal(Nieuws.Url, scene.StationUrl);
        // Members are compared in room order by MAC, which comes from Cached: room 1 ends in 0001
        // and room 2 in 0002.
        Assert.Equal(new[] { new SceneMember("0CB2B7FF0001", 45), new SceneMember("0CB2B7FF0002", 30) }, scene.Members);
    }

    [Fact]
    public void A_scene_without_a_name_or_with_a_taken_name_is_refused_and_an_untouched_one_is_not_saved()
    {
        // A stored scene named Ochtend makes the lower-case "ochtend" count as taken later, so the
        // name check ignores case.
        SceneStore.Save(new() { new Scene("Ochtend", Jazz.Name, Jazz.Url, new() { new("0CB2B7FF0001", 20) }) });
        var phone = OpenNewScene();
        phone.Toggle("Keuken");
        Assert.Contains("Naam ontbreekt", phone.Tap("←"));
        Assert.Contains("== Scene bewerken ==", phone.Answer("Naam invullen"));

        phone.Type("NAAM", "ochtend");
        Assert.Contains("Naam bestaat al", phone.Tap("←"));
        phone.Answer("Ok");
        phone.Toggle("Keuken");
        // Switching Keuken off again and clearing the name leaves the editor untouched, so back
        // returns to the list without a prompt and without saving.
        phone.Type("NAAM", "");
        Assert.Contains("== Scenes ==", phone.Tap("←"));

        Reload();
        Assert.Equal("Ochtend", Assert.Single(SceneStore.Load()).Name);
    }

    [Fact]
    public void A_scene_is_deleted_only_after_confirming_and_alone()
    {
        SpeakerStore.Save(new() { Cached("Woonkamer", 1), Cached("Keuken", 2) });
        // Both scenes are named Avond and differ only by room, so the delete button is addressed
        // by name plus room and must remove just that one.
        SceneStore.Save(new() { new Scene("Avond", Jazz.Name, Jazz.Url, new() { new("0CB2B7FF0001", 20) }),
                                new Scene("Avond", Jazz.Name, Jazz.Url, new() { new("0CB2B7FF0002", 20) }) });
        var phone = Launch();
        phone.Tap("☰");
        phone.Tap("Scenes");
        Assert.Contains("'Avond' verwijderen?", phone.Tap("✖ Avond Keuken"));
        // Cancelling must leave the Keuken scene in the list.
        Assert.Contains("(Avond | Jazz FM | Keuken)", phone.Answer("Annuleer"));
        phone.Tap("✖ Avond Keuken");
        var screen = phone.Answer("Verwijderen");
        Assert.Contains("(Avond | Jazz FM | Woonkamer)", screen);
        Assert.DoesNotContain("Keuken", screen);
        Reload();
        // The scene that remains is the Woonkamer one, whose only member has the first cached MAC.
        Assert.Equal("0CB2B7FF0001", Assert.Single(Assert.Single(SceneStore.Load()).Members).SpeakerMac);
    }
}
