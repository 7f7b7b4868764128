namespace TuneBitsApp;

/// <summary>
/// One SoundTouch speaker as the scan finds it; Mac is its deviceID and identifies it everywhere.
/// </summary>
public record Speaker(string Name, string Type, string Ip, string Mac, string ControlUrl);

/// <summary>
/// The speakers of the last scans, cached so the main screen shows them at once on start.
/// </summary>
public static class SpeakerStore
{
    const string Key = "speakers_v1";

    public static List<Speaker> Load() => JsonList.Load<Speaker>(Key);

    public static void Save(List<Speaker> speakers) => JsonList.Save(Key, speakers);
}
