namespace OhMyStars;

internal static class StarsEditWindow
{
    /// <summary>
    /// When set, the telescope viewport draws no overlay.
    /// </summary>
    public static bool VanillaMode;
}
