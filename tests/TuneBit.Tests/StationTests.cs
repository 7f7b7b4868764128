/*
 * Exercises the station library, preview and "Verras me" against a StationDirectory, plus speakers
 * from Speakers.Start where playback is needed. Stations opens the library from the menu, and
 * Search types a query and waits for the result line. A test that needs another catalogue or no
 * directory disposes the shared one and replaces it, so Dispose releases whichever is current.
 */
using RadioBrowserStandIn;
using SoundTouchStandIn;

namespace TuneBit.Tests;

/// <summary>The station library, the preview and "Verras me" against the stand-in directory.</summary>
public class StationTests : PhoneTest
{
    /// <summary>
    /// Not readonly, because tests swap it for one with another catalogue.
    /// </summary>
    StationDirectory _directory = new();

    public override void Dispose()
    {
        base.Dispose();
        _directory.Dispose();
    }

    Phone Stations()
    {
        var phone = Launch();
        phone.Tap("☰");
        phone.Tap("Zenders");
        return phone;
    }

    string Search(Phone phone, string query)
    {
        phone.Type("Naam van een zender", query);
        phone.Tap("Zoek");
        // The result line contains "gevonden" whether stations were found or not, so one wait
        // covers either outcome.
        return phone.Wait("gevonden");
    }

    [Fact]
    public void A_search_by_name_shows_each_stations_details_and_skips_hls_and_broken_ones()
    {
        var screen = Search(Stations(), "jazz");
        Assert.Contains("2 gevonden - tik + om toe te voegen.", screen);
        // Each hit shows three lines: the name; the country, language and tags; then bitrate and
        // codec.
        Assert.Contains("Amstel Jazz Radio\nThe Netherlands · dutch · jazz, smooth jazz, blues\n192 kbps MP3\n", screen);
        Assert.Contains("Crescent City Jazz", screen);
        // Two catalogue stations must be left out; the test name ties this to HLS and broken
        // entries.
        Assert.DoesNotContain("Café Jazz Paris", screen);
        Assert.DoesNotContain("Jazzkelder", screen);
    }

    [Fact]
    public void A_search_with_no_match_no_query_or_no_directory_says_so()
    {
        var phone = Stations();
        Assert.Contains("Niets gevonden.", Search(phone, "xyzzy"));
        var asked = _directory.Requests;
        phone.Type("Naam van een zender", "   ");
        phone.Tap("Zoek");
        // A blank query must send nothing, so the directory's request record stays the same.
        Assert.Equal(asked, _directory.Requests);

        // With the directory gone, the search must fail with the no-server message.
        _directory.Dispose();
        phone.Type("Naam van een zender", "jazz");
        phone.Tap("Zoek");
        Assert.Contains("Zoekfout: Geen radioserver bereikbaar. Probeer het straks opnieuw.", phone.Wait("Zoekfout"));
        // A new directory is set up so that Dispose has one to release.
        _directory = new();
    }

    [Fact]
    public void Added_stations_are_kept_in_alphabetical_order_and_a_speaker_lists_them()
    {
        using var home = Speakers.Start("Woonkamer").Result;
        var phone = Stations();
        Search(phone, "jazz");
        // The + button turns into a tick, and already added stations show ticked in later
        // searches.
        Assert.Contains("[✓] (uit)", phone.Tap("+ Crescent"));
        phone.Tap("+ Amstel");
        phone.Stop();

        phone = Stations();
        var mine = phone.Screen();
        // Although added in reverse order, they must list alphabetically.
        Assert.True(mine.IndexOf("★ Amstel Jazz Radio") < mine.IndexOf("★ Crescent City Jazz"), mine);
        Assert.Contains("[✓] (uit)", Search(phone, "crescent"));
        phone.Tap("←");
        phone.Tap("←");
        phone.Wait("1 speaker(s) bereikbaar");
        var panel = phone.Tap("Woonkamer");
        Assert.Contains("(▶ | Amstel Jazz Radio)\n[", panel);
        // Woonkamer's panel lists the saved stations in the same alphabetical order.
        Assert.True(panel.IndexOf("(▶ | Amstel Jazz Radio)") < panel.IndexOf("(▶ | Crescent City Jazz)"), panel);
    }

    [Fact]
    public void A_station_is_removed_from_the_library()
    {
        StationStore.Save(new() { Jazz, Nieuws });
        var screen = Stations().Tap("× Jazz FM");
        Assert.Contains("★ Nieuws 24", screen);
        Assert.DoesNotContain("★ Jazz FM", screen);
        Reload();
        Assert.Equal(Nieuws, Assert.Single(StationStore.Load()));
    }

    [Fact]
    public void The_preview_plays_a_stream_until_tapped_again_or_left_and_reports_a_broken_one()
    {
        _directory.Dispose();
        // Two entries: a relative stream that plays and an absolute one expected to fail.
        _directory = new(catalogueJson: """
            [{"name":"Werkt FM","url":"/stream/werkt","bitrate":128,"codec":"mp3"},
             {"name":"Stuk FM","url":"http://127.0.0.1:8095/stream/nergens","bitrate":128,"codec":"mp3"}]
            """);
        var phone = Stations();
        Search(phone, "FM");
        // The button first shows a busy mark, then the stop mark once playback starts.
        Assert.Contains("[⋯]", phone.Tap("▶ Werkt"));
        phone.Wait("[■]");
        // Listeners counts open streams on the directory, so it shows the preview really reads the
        // stream and later lets it go.
        Until(() => _directory.Listeners == 1, "the stream read");
        Assert.DoesNotContain("[■]", phone.Tap("■"));
        Until(() => _directory.Listeners == 0, "the stream let go");

        phone.Tap("▶ Stuk");
        // A broken stream must clear the busy mark and show the error.
        Assert.DoesNotContain("[⋯]", phone.Wait("Deze zender kan niet worden afgespeeld."));

        phone.Tap("▶ Werkt");
        Until(() => _directory.Listeners == 1, "the stream read again");
        phone.Tap("←");
        // Leaving the screen must also close the stream.
        Until(() => _directory.Listeners == 0, "the stream let go on leaving");
    }

    [Fact]
    public void Surprise_me_plays_a_random_station_that_can_be_saved()
    {
        using var home = Speakers.Start("Woonkamer").Result;
        var phone = Launch();
        phone.Wait("1 speaker(s) bereikbaar");
        phone.Tap("Woonkamer");
        var screen = phone.Tap("Verras me");
        screen = phone.Wait("Bewaren in mijn zenders");
        var playing = home.State("Woonkamer");
        Assert.Contains($"Verras me: {playing.Title} (", screen);
        // The title and URL are read from the speaker, so the saved station must match what
        // actually plays.
        Assert.Contains("/stream/", playing.StreamUri);

        // After saving, the button is gone.
        Assert.DoesNotContain("Bewaren in mijn zenders", phone.Tap("Bewaren in mijn zenders"));
        Reload();
        Assert.Equal(new Station(playing.Title, playing.StreamUri), Assert.Single(StationStore.Load()));
    }
}
