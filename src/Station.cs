namespace TuneBitsApp;

public record Station(string Name, string Url);

/// <summary>
/// The own station library ("Mijn zenders"), kept in alphabetical order.
/// </summary>
public static class StationStore
{
    const string Key = "stations_v1";

    public static List<Station> Load() => JsonList.Load<Station>(Key);

    /// <summary>
    /// Sorts the caller's list in place by name before saving, so every page holding it shows
    /// that order too.
    /// </summary>
    public static void Save(List<Station> stations)
    {
        stations.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        JsonList.Save(Key, stations);
    }
}
