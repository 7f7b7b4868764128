namespace TuneBitsApp;

public enum ThemeId { Dark, Barbie, Flitsend, Zomer, HoogContrast }

/// <summary>One theme: the name on its Settings button and every colour the pages read.</summary>
public record ThemeDef(string Name, Color Background, Color Surface, Color SurfaceLight, Color Input,
                       Color Border, Color Text, Color TextMuted, Color DimText, Color Accent,
                       Color AccentHover, Color SelectedFill, Color Success, Color Error);

/// <summary>
/// The current theme's colours. Pages read them when they build or re-theme, so a change shows
/// at once on the page that applies it and on the others when they appear again.
/// </summary>
public static class Theme
{
    const string Key = "theme_v1";

    static ThemeDef Def(string name, params string[] hex)
    {
        var c = hex.Select(Color.FromArgb).ToArray();
        return new(name, c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8], c[9], c[10], c[11], c[12]);
    }

    static readonly Dictionary<ThemeId, ThemeDef> Defs = new()
    {
        [ThemeId.Dark] = Def("Donker", "#121417", "#1C1F24", "#2A2E35", "#23272D", "#33383F", "#F2F4F7",
                             "#A7AEB8", "#646B75", "#4F8CFF", "#7AA8FF", "#1E2A3D", "#2E9E5B", "#D64545"),
        [ThemeId.Barbie] = Def("Barbie", "#FFF0F7", "#FFFFFF", "#FFD6EA", "#FFE6F2", "#F7A8CF", "#4A1030",
                               "#8C3D66", "#C48AA8", "#E0218A", "#F25CA8", "#FFD1E8", "#2E9E5B", "#C2185B"),
        [ThemeId.Flitsend] = Def("Flitsend", "#0B0B1A", "#16163A", "#24245A", "#1C1C48", "#3A3A8C", "#FFFFFF",
                                 "#B8B8FF", "#6C6CB0", "#00E5FF", "#FF2BD6", "#1F1F66", "#39FF88", "#FF3D3D"),
        [ThemeId.Zomer] = Def("Zomer", "#FFF8E7", "#FFFFFF", "#FFE9B8", "#FFF1D0", "#F2C76B", "#3D2B00",
                              "#7A5C1E", "#B89B5E", "#FF8A00", "#FFA940", "#FFE2A8", "#2E9E5B", "#D64545"),
        [ThemeId.HoogContrast] = Def("Hoog contrast", "#000000", "#000000", "#333333", "#000000", "#FFFFFF",
                                     "#FFFFFF", "#FFFFFF", "#CCCCCC", "#FFFF00", "#FFFF66", "#333300", "#00FF00", "#FF4040"),
    };

    /// <summary>The kept theme at start; Dark when none is kept.</summary>
    public static ThemeId Current { get; private set; } = (ThemeId)Preferences.Get(Key, (int)ThemeId.Dark);

    public static ThemeDef For(ThemeId id) => Defs[id];

    /// <summary>Makes the theme current; with persist, the next start opens in it too.</summary>
    public static void Apply(ThemeId id, bool persist)
    {
        Current = id;
        if (persist) Preferences.Set(Key, (int)id);
    }

    public static Color Background => Defs[Current].Background;
    public static Color Surface => Defs[Current].Surface;
    public static Color SurfaceLight => Defs[Current].SurfaceLight;
    public static Color Input => Defs[Current].Input;
    public static Color Border => Defs[Current].Border;
    public static Color Text => Defs[Current].Text;
    public static Color TextMuted => Defs[Current].TextMuted;
    public static Color DimText => Defs[Current].DimText;
    public static Color Accent => Defs[Current].Accent;
    public static Color AccentHover => Defs[Current].AccentHover;
    public static Color SelectedFill => Defs[Current].SelectedFill;
    public static Color Success => Defs[Current].Success;
    public static Color Error => Defs[Current].Error;
}
