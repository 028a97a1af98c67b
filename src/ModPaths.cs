namespace OhMyStars;

internal static class ModPaths
{
    private static readonly string Root =
        Path.GetDirectoryName(typeof(ModPaths).Assembly.Location) ?? AppContext.BaseDirectory;

    /// <summary>
    /// Joins the parts under the folder that holds the mod assembly, e.g. Combine("catalogs",
    /// "orb6orbits.txt").
    /// </summary>
    public static string Combine(params string[] parts) => Path.Combine([Root, .. parts]);
}
