namespace KeystrokeVisualizer.Config;

/// <summary>Where the overlay sits on its display; the order matches the settings dialog's Position list.</summary>
public enum OverlayAnchor
{
    TopLeft,
    TopCentre,
    TopRight,
    MiddleLeft,
    Centre,
    MiddleRight,
    BottomLeft,
    BottomCentre,
    BottomRight,
}
