/*
 * Holds the deep-sky display options: a few global toggles, one enable flag per catalog kind, and
 * one style per object type with an enable flag, magnitude cutoff and RGB colour. The constructor
 * builds a style for every entry of DeepSkyCatalog.Types, and IsVisible tests a catalog entry
 * against its type's style and against the catalogs. Read builds fresh settings from a key/value
 * map, keeping defaults for missing or unparsable values. Serialize emits "key=value" lines under
 * the same keys that Read looks up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OhMyStars;

internal sealed class DeepSkySettings
{
    public const float DefaultMagnitudeCutoff = 12.0f;
    public const float MinMagnitudeCutoff = -5.0f;
    public const float MaxMagnitudeCutoff = 25.0f;

    public bool ShowHighlightCircles;
    public bool AlwaysShow;
    public bool ShowNebulaOutlines;
    public bool AllTypesEnabled
    {
        // The "Dup" and "NonEx" styles are ignored: the getter is true once every other style is
        // enabled, and the setter never changes those two.
        get => Styles.All(style => style.Value.Enabled || style.Key is "Dup" or "NonEx");
        set { foreach (var (code, style) in Styles) if (code is not "Dup" and not "NonEx") style.Enabled = value; }
    }
    public bool IncludeUnknownMagnitude = true;
    /// <summary>
    /// One flag per CatalogKind except All, each starting true.
    /// </summary>
    public Dictionary<DeepSkyCatalog.CatalogKind, bool> Catalogs { get; } = Enum.GetValues<DeepSkyCatalog.CatalogKind>()
        .Where(kind => kind != DeepSkyCatalog.CatalogKind.All)
        .ToDictionary(kind => kind, _ => true);
    public Dictionary<string, TypeStyle> Styles { get; } = new(StringComparer.Ordinal);

    public DeepSkySettings()
    {
        for (var i = 0; i < DeepSkyCatalog.Types.Length; i++)
        {
            // t spreads the types evenly over [0,6). Its whole part picks one of six segments in
            // which one channel stays 1.0, one stays 0.35, and the third sweeps via k (0.35 rising
            // toward 1.0) or w (falling back). For example, with 12 types, i=3 gives t=1.5 and
            // k=w=0.675, so the colour is (0.675, 1.0, 0.35).
            var t = 6.0f * i / DeepSkyCatalog.Types.Length;
            var k = 0.35f + 0.65f * (t - MathF.Floor(t));
            var w = 1.35f - k;
            var (red, green, blue) = (int)t switch
            {
                0 => (1.0f, k, 0.35f),
                1 => (w, 1.0f, 0.35f),
                2 => (0.35f, 1.0f, k),
                3 => (0.35f, w, 1.0f),
                4 => (k, 0.35f, 1.0f),
                _ => (1.0f, 0.35f, w),
            };
            Styles.Add(DeepSkyCatalog.Types[i].Abbreviation, new TypeStyle(red, green, blue));
        }
    }

    public bool IsVisible(DeepSkyCatalog.Entry entry)
    {
        // entry.Type must be a key in Styles, or the indexer throws.
        var style = Styles[entry.Type];
        // The cutoff is rounded to two decimals before comparing, so a cutoff of 11.996 still
        // admits magnitude 12.0. Entries with no magnitude are decided by IncludeUnknownMagnitude.
        if (!entry.CanDraw || !style.Enabled || !(entry.Magnitude.HasValue ? entry.Magnitude.Value <= Math.Round(style.MagnitudeCutoff, 2) : IncludeUnknownMagnitude))
            return false;

        // One enabled catalog holding the entry is enough; with every catalog disabled, nothing is
        // visible.
        foreach (var (kind, enabled) in Catalogs)
            if (enabled && entry.InCatalog(kind)) return true;
        return false;
    }

    public static DeepSkySettings Read(IReadOnlyDictionary<string, string> values)
    {
        var settings = new DeepSkySettings();
        settings.ShowHighlightCircles = Bool("DeepSky" + nameof(ShowHighlightCircles), settings.ShowHighlightCircles);
        settings.AlwaysShow = Bool("DeepSky" + nameof(AlwaysShow), settings.AlwaysShow);
        settings.ShowNebulaOutlines = Bool("DeepSky" + nameof(ShowNebulaOutlines), settings.ShowNebulaOutlines);
        settings.IncludeUnknownMagnitude = Bool("DeepSky" + nameof(IncludeUnknownMagnitude), settings.IncludeUnknownMagnitude);
        // The keys are copied first because the loop assigns into the same dictionary. A missing
        // catalog key means enabled.
        foreach (var kind in settings.Catalogs.Keys.ToArray())
            settings.Catalogs[kind] = Bool("DeepSkyCatalog_" + kind, true);

        foreach (var (code, style) in settings.Styles)
        {
            var key = "DeepSkyType_" + code + "_";
            // A type missing from the map comes out disabled, and its colour keeps the
            // constructor's value.
            style.Enabled = Bool(key + nameof(style.Enabled), false);
            style.MagnitudeCutoff = Number(key + "Magnitude", DefaultMagnitudeCutoff, MinMagnitudeCutoff, MaxMagnitudeCutoff);
            style.Red = Number(key + "R", style.Red, 0.0f, 1.0f);
            style.Green = Number(key + "G", style.Green, 0.0f, 1.0f);
            style.Blue = Number(key + "B", style.Blue, 0.0f, 1.0f);
        }
        return settings;

        bool Bool(string key, bool fallback) => values.TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : fallback;
        // Parsing uses the invariant culture, and the result is then clamped. For example, "30"
        // for a magnitude becomes 25, while "NaN" parses but fails IsFinite and yields the
        // fallback.
        float Number(string key, float fallback, float min, float max) => values.TryGetValue(key, out var text)
            && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
    }

    public IEnumerable<string> Serialize()
    {
        yield return $"DeepSky{nameof(ShowHighlightCircles)}={ShowHighlightCircles}";
        yield return $"DeepSky{nameof(AlwaysShow)}={AlwaysShow}";
        yield return $"DeepSky{nameof(ShowNebulaOutlines)}={ShowNebulaOutlines}";
        yield return $"DeepSky{nameof(IncludeUnknownMagnitude)}={IncludeUnknownMagnitude}";
        foreach (var (kind, enabled) in Catalogs) yield return $"DeepSkyCatalog_{kind}={enabled}";
        foreach (var (code, style) in Styles)
        {
            var key = "DeepSkyType_" + code + "_";
            yield return $"{key}{nameof(style.Enabled)}={style.Enabled}";
            yield return key + "Magnitude=" + style.MagnitudeCutoff.ToString(CultureInfo.InvariantCulture);
            yield return key + "R=" + style.Red.ToString(CultureInfo.InvariantCulture);
            yield return key + "G=" + style.Green.ToString(CultureInfo.InvariantCulture);
            yield return key + "B=" + style.Blue.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Styles are held by reference, so Read and the AllTypesEnabled setter change them in place.
    /// </summary>
    internal sealed class TypeStyle(float red, float green, float blue)
    {
        public bool Enabled;
        public float MagnitudeCutoff = DefaultMagnitudeCutoff;
        public float Red = red;
        public float Green = green;
        public float Blue = blue;
    }
}
