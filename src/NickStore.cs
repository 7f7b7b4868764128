using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace TuneBitsApp;

/// <summary>
/// User nicknames for speakers: a name you give a speaker that overrides the
/// display name in the UI. Stored in preferences as a JSON map keyed by the
/// speaker's identity.
/// </summary>
public static class NickStore
{
    /// <summary>
    /// Changing this key leaves previously saved nicknames unreachable.
    /// </summary>
    const string Key = "nicknames_v1";

    public static Dictionary<string, string> Load()
    {
        var json = Preferences.Get(Key, "");
        if (string.IsNullOrEmpty(json)) return new();
        // Corrupt JSON or a stored "null" yields an empty map, never an exception.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new(); }
        catch { return new(); }
    }

    public static void Save(Dictionary<string, string> nicks)
    {
        // Replaces the whole stored map, so callers pass the complete set.
        Preferences.Set(Key, JsonSerializer.Serialize(nicks));
    }
}
