/*
 * Keeps the scene list as one JSON string in app preferences: Save overwrites it whole and Load
 * reads it back.
 */
using System.Text.Json;

namespace TuneBitsApp;

public record Scene(string Name, string StationName, string StationUrl, List<SceneMember> Members);

public static class SceneStore
{
    const string Key = "scenes_v2";

    public static List<Scene> Load()
    {
        var json = Preferences.Get(Key, "");
        if (string.IsNullOrEmpty(json)) return new();
        // A null result or malformed JSON yields an empty list, so callers never get null.
        try { return JsonSerializer.Deserialize<List<Scene>>(json) ?? new(); }
        catch { return new(); }
    }

    public static void Save(List<Scene> scenes)
        => Preferences.Set(Key, JsonSerializer.Serialize(scenes));

    /// <summary>Returns true if the scene has a station URL and at least one member.</summary>
    public static bool IsPlayable(Scene s)
        => !string.IsNullOrWhiteSpace(s.StationUrl) && s.Members.Count > 0;
}
