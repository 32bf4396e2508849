/*
 * The settings that the overlay reads and the settings dialog edits in place. Colours are stored
 * as "#AARRGGBB" strings and excluded keys as key names, each read back typed through a ...Value
 * or ...Values view. A new instance holds the defaults.
 */
using System.Globalization;

namespace KeystrokeVisualizer.Config;

public sealed class AppSettings
{
    public bool CaptureEnabled { get; set; } = true;
    public CaptureMode Mode { get; set; } = CaptureMode.EveryKey;
    public bool IncludeSpecialKeysInComboMode { get; set; } = true;
    public bool ShowLoneModifiers { get; set; }
    public bool GroupRepeats { get; set; } = true;
    public int MaxKeysShown { get; set; } = 5;
    public double FadeDelaySeconds { get; set; } = 1.5;
    public double FadeDurationSeconds { get; set; } = 0.5;
    public List<string> ExcludedKeys { get; set; } = new();
    public bool KeepExcludedKeysInCombos { get; set; } = true;
    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 28f;
    public bool FontBold { get; set; } = true;
    public string TextColor { get; set; } = "#FFFFFFFF";
    public string BackgroundColor { get; set; } = "#C0202020";
    public string BorderColor { get; set; } = "#40FFFFFF";
    public int CornerRadius { get; set; } = 10;
    /// <summary>-1 means the primary display; otherwise an index into the screens.</summary>
    public int DisplayIndex { get; set; } = -1;
    public OverlayAnchor Anchor { get; set; } = OverlayAnchor.BottomCentre;
    public int OffsetX { get; set; }
    public int OffsetY { get; set; } = 48;
    public bool IgnoreInjectedKeys { get; set; }
    public bool EnableToggleHotkey { get; set; } = true;
    public bool StartWithWindows { get; set; }

    public Color TextColorValue => FromHex(TextColor);
    public Color BackgroundColorValue => FromHex(BackgroundColor);
    public Color BorderColorValue => FromHex(BorderColor);

    public IEnumerable<Keys> ExcludedKeyValues =>
        ExcludedKeys.Select(name => (Keys)Enum.Parse(typeof(Keys), name));

    /// <summary>Replaces the excluded keys, storing each key once.</summary>
    public void SetExcludedKeys(IEnumerable<Keys> keys) =>
        ExcludedKeys = keys.Distinct().Select(k => k.ToString()).ToList();

    public static string ToHex(Color color) => $"#{color.ToArgb():X8}";

    private static Color FromHex(string hex) =>
        Color.FromArgb(int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

    public AppSettings Clone()
    {
        var copy = new AppSettings();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>Copies every setting; the excluded keys get a list of their own.</summary>
    public void CopyFrom(AppSettings other)
    {
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
            property.SetValue(this, property.GetValue(other));
        ExcludedKeys = new List<string>(other.ExcludedKeys);
    }
}
