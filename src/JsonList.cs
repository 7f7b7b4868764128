using System.Text.Json;

namespace TuneBitsApp;

/// <summary>
/// A list kept in Preferences as JSON under one key, as SceneStore keeps its scenes.
/// </summary>
static class JsonList
{
    public static List<T> Load<T>(string key)
    {
        var json = Preferences.Get(key, "");
        if (string.IsNullOrEmpty(json)) return new();
        // Malformed stored JSON, or a stored JSON null, yields an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<T>>(json) ?? new(); }
        catch { return new(); }
    }

    public static void Save<T>(string key, List<T> list)
        => Preferences.Set(key, JsonSerializer.Serialize(list));
}
