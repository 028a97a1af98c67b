namespace OhMyStars;

/// <summary>
/// The curated multiple-star catalog, loaded on first use and shared by the Multi view, star
/// picking and headings.
/// </summary>
internal static class OmsCatalog
{
    private static readonly object Gate = new();
    private static MultipleStarCatalog? _value;

    /// <summary>
    /// Loads the catalog on the first read. A failed load throws and is not remembered, so a later
    /// read (the Multi view's Retry) tries the files again.
    /// </summary>
    public static MultipleStarCatalog Value
    {
        get
        {
            lock (Gate)
            {
                return _value ??= MultipleStarCatalog.Load(
                    ModPaths.Combine("catalogs", "oms_catalog.csv"),
                    ModPaths.Combine("catalogs", "oms_definitive_systems.csv"));
            }
        }
    }
}
