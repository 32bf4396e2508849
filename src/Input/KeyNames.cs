namespace KeystrokeVisualizer.Input;

/// <summary>Readable names for keys.</summary>
public static class KeyNames
{
    /// <summary>Names a key as its keycap reads, or by the key's own name where that already reads well.</summary>
    public static string Describe(Keys key) => key switch
    {
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (key - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => $"Num {key - Keys.NumPad0}",
        Keys.Return => "Enter",
        Keys.Escape => "Esc",
        Keys.Back => "Backspace",
        Keys.Prior => "Page Up",
        Keys.Next => "Page Down",
        Keys.Capital => "Caps Lock",
        Keys.ControlKey => "Ctrl",
        Keys.Menu => "Alt",
        Keys.ShiftKey => "Shift",
        Keys.OemPeriod => ".",
        Keys.Oemcomma => ",",
        Keys.OemMinus => "-",
        Keys.Oemplus => "=",
        Keys.OemSemicolon => ";",
        Keys.OemQuotes => "'",
        Keys.OemQuestion => "/",
        Keys.OemOpenBrackets => "[",
        Keys.OemCloseBrackets => "]",
        Keys.OemPipe => "\\",
        Keys.Oemtilde => "`",
        _ => key.ToString(),
    };
}
