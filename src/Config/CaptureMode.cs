namespace KeystrokeVisualizer.Config;

/// <summary>Which keystrokes the overlay shows.</summary>
public enum CaptureMode
{
    EveryKey,
    ModifierCombosOnly,
}
