/*
 * Returns the deep-sky entries that pass the given settings, rescanning the catalog only when a
 * filter-relevant setting differs from the snapshot kept from the previous call; otherwise it
 * hands back the same cached array.
 */
namespace OhMyStars;

internal sealed class DeepSkyVisibilityCache
{
    private readonly (bool Enabled, double Magnitude)[] _types;
    private DeepSkyCatalog _catalog;
    private bool _initialized;
    private bool _includeUnknown;
    private int _catalogMask;
    private DeepSkyCatalog.Entry[] _entries;

    public DeepSkyVisibilityCache(DeepSkyCatalog catalog)
    {
        _catalog = catalog;
        _types = new (bool Enabled, double Magnitude)[DeepSkyCatalog.Types.Length];
        _entries = [];
    }

    public DeepSkyCatalog.Entry[] GetEntries(DeepSkySettings settings)
    {
        // Each enabled catalog kind sets bit 1 << kind, so the whole catalog selection compares as
        // one integer.
        var catalogMask = 0;
        foreach (var (kind, enabled) in settings.Catalogs)
            if (enabled)
                catalogMask |= 1 << (int)kind;

        var changed = !_initialized
                      || _includeUnknown != settings.IncludeUnknownMagnitude
                      || _catalogMask != catalogMask;
        for (var index = 0; index < _types.Length; index++)
        {
            var style = settings.Styles[DeepSkyCatalog.Types[index].Abbreviation];
            // Disabled types store cutoff 0 and cutoffs round to two decimals, so moving a
            // disabled slider or jitter such as 9.996 versus 10.004 (both 10.0) causes no rebuild.
            var current = (style.Enabled, style.Enabled ? Math.Round(style.MagnitudeCutoff, 2) : 0);
            changed |= _types[index] != current;
            _types[index] = current;
        }

        if (!changed)
            return _entries;

        var entries = new List<DeepSkyCatalog.Entry>();
        foreach (var entry in _catalog.Entries)
            if (settings.IsVisible(entry))
                entries.Add(entry);
        _entries = entries.ToArray();
        _includeUnknown = settings.IncludeUnknownMagnitude;
        _catalogMask = catalogMask;
        _initialized = true;
        return _entries;
    }
}
