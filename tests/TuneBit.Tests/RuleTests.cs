/*
 * Checks the stores and SpeakerMonitor.DisplayFor without launching the app. Stores are written
 * through Preferences in the test's data folder and read back after Reload, and DisplayFor is fed
 * parsed nowPlaying XML.
 */
using System.Xml.Linq;
using Microsoft.Maui.Storage;

namespace TuneBit.Tests;

/// <summary>The rules the jobs rest on: the stores and what a speaker's now-playing shows.</summary>
public class RuleTests : PhoneTest
{
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Stores_read_corrupt_or_null_json_as_empty(string json)
    {
        // All three store keys get the same bad text, and each Load must then give an empty list.
        foreach (var key in new[] { "speakers_v1", "stations_v1", "scenes_v2" }) Preferences.Set(key, json);
        Assert.Empty(SpeakerStore.Load());
        Assert.Empty(StationStore.Load());
        Assert.Empty(SceneStore.Load());
    }

    [Fact]
    public void Stores_keep_their_list_and_stations_come_back_in_alphabetical_order()
    {
        var stations = new List<Station> { new("radio 2", "http://b"), Jazz, new("Amsterdam FM", "http://a") };
        StationStore.Save(stations);
        // Save sorts the list it is given, so the caller's own list is checked after the call.
        Assert.Equal(new[] { "Amsterdam FM", "Jazz FM", "radio 2" }, stations.Select(s => s.Name));
        SpeakerStore.Save(new() { Cached("Zolder", 1) });

        Reload();
        // The reloaded list equals the sorted one, so the order survives storage.
        Assert.Equal(stations, StationStore.Load());
        Assert.Equal(Cached("Zolder", 1), Assert.Single(SpeakerStore.Load()));
    }

    [Theory]
    [InlineData("<nowPlaying source='STANDBY'><stationName>Jazz</stationName></nowPlaying>", "STANDBY", true, "Standby")]
    [InlineData("<nowPlaying source='BLUETOOTH'><ContentItem source='BLUETOOTH'><itemName>Telefoon</itemName></ContentItem></nowPlaying>", "BLUETOOTH", false, "\u0001via Bluetooth")]
    [InlineData("<nowPlaying source='UPNP'><ContentItem><itemName>Item</itemName></ContentItem><stationName>Jazz</stationName></nowPlaying>", "UPNP", false, "Jazz")]
    [InlineData("<nowPlaying source='UPNP'><ContentItem><itemName>Item</itemName></ContentItem></nowPlaying>", "UPNP", false, "Item")]
    [InlineData("<nowPlaying source='UPNP'><ContentItem location='http://x'/></nowPlaying>", "UPNP", false, "")]
    public void DisplayFor_names_the_programme_marks_sources_without_one_and_standby(string xml, string source, bool standby, string shown)
        => Assert.Equal(shown, SpeakerMonitor.DisplayFor(XElement.Parse(xml), source, standby));
}
