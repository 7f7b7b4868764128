namespace TuneBitsApp;

/// <summary>
/// The X-Ray switch of Settings: with it on, every speaker card gets an ⓘ to its Nerd Stats.
/// </summary>
public static class XRayMode
{
    const string Key = "xray_v1";

    public static bool IsOn
    {
        get => Preferences.Get(Key, false);
        set => Preferences.Set(Key, value);
    }
}
