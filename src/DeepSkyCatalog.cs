/*
 * Loads two semicolon-delimited deep-sky catalog files into Entry objects and answers text
 * searches over them. Load reads the main file and then the addendum, checks each header against
 * Header, builds an Entry for each record (numbered from 1 across both files) and rejects
 * duplicate names; an InvalidDataException raised while building a record is rethrown with its
 * path and line. Each Entry parses its coordinates, magnitude, distance and identifiers when it is
 * constructed, and keeps a catalog bitmask and a normalized SearchText; its Details are built only
 * when first requested. Search runs the query through the same Normalize used for SearchText, so
 * both sides are compared in one form.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace OhMyStars;

internal sealed class DeepSkyCatalog
{
    /// <summary>
    /// Maps each accepted type abbreviation to its display label. Entry rejects any record whose
    /// Type is not listed here, and Search's type filter is compared against the abbreviation, not
    /// the label.
    /// </summary>
    public static readonly (string Abbreviation, string Label)[] Types = new[]
    {
        ("G", "Galaxy"), ("GPair", "Galaxy pair"), ("GTrpl", "Galaxy triplet"), ("GGroup", "Group of galaxies"),
        ("OCl", "Open cluster"), ("GCl", "Globular cluster"), ("*Ass", "Association of stars"), ("Cl+N", "Star cluster + nebula"),
        ("PN", "Planetary nebula"), ("HII", "HII ionized region"), ("DrkN", "Dark nebula"), ("EmN", "Emission nebula"), ("Neb", "Nebula"), ("RfN", "Reflection nebula"),
        ("SNR", "Supernova remnant"), ("Nova", "Nova star"), ("*", "Star"), ("**", "Double star"), ("Other", "Other classification"), ("NonEx", "Nonexistent object"), ("Dup", "Duplicate entry"),
    };

    /// <summary>
    /// Entries are kept in load order: main-file records first, then addendum records. Each Id
    /// equals its position plus one.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get; }

    private readonly Entry[] _messierEntries;

    private DeepSkyCatalog(List<Entry> entries)
    {
        Entries = entries.AsReadOnly();
        // Entries are ordered by Messier number and then by Id, so a Messier search lists them by
        // number. If two records share a number, they appear in file order.
        _messierEntries = entries
            .Where(entry => entry.MessierNumber is not null)
            .OrderBy(entry => entry.MessierNumber)
            .ThenBy(entry => entry.Id)
            .ToArray();
    }

    public static DeepSkyCatalog Load(string ngcPath, string addendumPath)
    {
        var entries = new List<Entry>();
        // Names are compared ordinally across both files, so a name repeated in the addendum also
        // aborts the load.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (path, addendum) in new[] { (ngcPath, false), (addendumPath, true) })
        {
            using var parser = new TextFieldParser(path, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = true };
            parser.SetDelimiters(";");
            var header = parser.ReadFields();
            // The header must match Header exactly and in order, because Entry maps field values
            // to names by column position.
            if (header is null || !header.AsSpan().SequenceEqual(Header)) throw new InvalidDataException($"Unexpected OpenNGC header in {path}.");
            while (!parser.EndOfData)
            {
                // The line number is taken before ReadFields, so the error messages below point at
                // the start of this record.
                var line = parser.LineNumber;
                var fields = parser.ReadFields() ?? throw new InvalidDataException($"Empty OpenNGC record in {path}:{line}.");
                if (fields.Length != Header.Length) throw new InvalidDataException($"Expected {Header.Length} OpenNGC fields in {path}:{line}, got {fields.Length}.");
                // Only errors from building and registering the entry are wrapped here; the two
                // checks above already include the path and line.
                try
                {
                    var entry = new Entry(entries.Count + 1, fields, addendum);
                    if (!names.Add(entry.Name)) throw new InvalidDataException($"Duplicate OpenNGC name '{entry.Name}'.");
                    entries.Add(entry);
                }
                catch (InvalidDataException ex)
                {
                    throw new InvalidDataException($"{path}:{line}: {ex.Message}", ex);
                }
            }
        }

        return new DeepSkyCatalog(entries);
    }

    /// <summary>
    /// Each value other than All selects one bit of an Entry's catalog mask, via 1 &lt;&lt; value.
    /// </summary>
    public enum CatalogKind
    {
        All,
        NGC,
        IC,
        Messier,
        Other
    }

    /// <summary>
    /// Each whitespace-separated word is a term, and every term must occur as an ordinal substring
    /// of an entry's SearchText. An empty query therefore matches every entry that passes the type
    /// and catalog filters.
    /// </summary>
    public Entry[] Search(string query, string? type = null, CatalogKind catalog = CatalogKind.All)
    {
        // Words that normalize to nothing, such as a lone "-", are dropped, so they do not act as
        // terms.
        var input = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(Normalize).Where(word => word.Length > 0).ToArray();
        var terms = new List<string>();
        for (var index = 0; index < input.Length; index++)
        {
            var term = input[index];
            // A catalog prefix is joined to a following number because SearchText holds
            // identifiers without spaces. For example, "ngc 0224" becomes the terms "NGC" and
            // "224", which are joined into "NGC224".
            if (term is "NGC" or "IC" or "M" && index + 1 < input.Length && char.IsAsciiDigit(input[index + 1][0]))
                term += input[++index];
            terms.Add(term);
        }

        // The Messier filter uses the presorted array so its results come out in Messier order;
        // every other filter keeps load order.
        var source = catalog == CatalogKind.Messier ? _messierEntries : Entries;
        return source
            .Where(entry => (type is null || entry.Type == type)
                && entry.InCatalog(catalog)
                && terms.All(word => entry.SearchText.Contains(word, StringComparison.Ordinal)))
            .ToArray();
    }

    /// <summary>
    /// Uppercases letters, removes leading zeros from each run of ASCII digits, and drops every
    /// other character. For example, "ngc-0224" gives "NGC224" and "M 031" gives "M31". A run of
    /// only zeros keeps its last zero, so "000" gives "0".
    /// </summary>
    internal static string Normalize(string text)
    {
        var result = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsAsciiDigit(c))
            {
                var end = i + 1;
                while (end < text.Length && char.IsAsciiDigit(text[end])) end++;
                while (i < end - 1 && text[i] == '0') i++;
                result.Append(text.AsSpan(i, end - i));
                i = end - 1;
            }
            else if (char.IsLetter(c)) result.Append(char.ToUpperInvariant(c));
        }
        return result.ToString();
    }

    /// <summary>
    /// The expected column names in file order. Entry builds its field dictionary by pairing these
    /// with record values by index.
    /// </summary>
    private static readonly string[] Header =
    {
        "Name", "Type", "RA", "Dec", "Const", "MajAx", "MinAx", "PosAng", "B-Mag", "V-Mag",
        "J-Mag", "H-Mag", "K-Mag", "SurfBr", "Hubble", "Pax", "Pm-RA", "Pm-Dec", "RadVel", "Redshift",
        "Cstar U-Mag", "Cstar B-Mag", "Cstar V-Mag", "M", "NGC", "IC", "Cstar Names", "Identifiers",
        "Common names", "NED notes", "OpenNGC notes", "Sources"
    };

    /// <summary>
    /// Display strings for one entry, computed once from its raw fields.
    /// </summary>
    internal sealed class Details
    {
        private static readonly (string Field, string Label)[] Fields =
        {
            ("RA", "RA (J2000, h:m:s)"), ("Dec", "Dec (J2000, d:m:s)"), ("Const", "Constellation"), ("PosAng", "Position angle (deg)"),
            ("SurfBr", "Surface brightness (B mag/arcsec2)"), ("Hubble", "Hubble type"), ("Cstar Names", "Central star identifiers")
        };

        public string Type { get; }
        public string Identifiers { get; }
        public string ApparentMagnitude { get; }
        public string? Distance { get; }
        public string[] FieldLines { get; }
        public string[] NoteLines { get; }

        internal Details(Entry entry)
        {
            Type = entry.TypeName + " (" + entry.Type + ")";
            Identifiers = "Identifiers: " + string.Join(", ", entry.Identifiers);
            // With the "#,0.###" format, a distance of 2537000.1234 is shown as "2,537,000.123".
            Distance = entry.DistanceLightYears is { } distance
                ? "Distance: " + distance.ToString("#,0.###", CultureInfo.InvariantCulture) + " light years (from catalog parallax)" : null;
            ApparentMagnitude = "Apparent Magnitude: N/A";
            // Bands are tried in the order V, B, J, H, K, and the first non-empty band is used.
            // Number throws on a non-empty value it cannot parse, so a bad J, H or K value only
            // fails here, when details are first requested.
            foreach (var band in new[] { "V", "B", "J", "H", "K" })
            {
                var text = entry[band + "-Mag"];
                if (Number(text, "magnitude") is not { } value) continue;
                ApparentMagnitude = "Apparent Magnitude: " + value.ToString("F2", CultureInfo.InvariantCulture)
                    + (band == "V" ? "" : " (" + band + "-band; visual unavailable)");
                break;
            }
            // Only non-empty fields produce a line. The constellation abbreviation is replaced by
            // a full name, and an unknown abbreviation throws.
            FieldLines = Fields.Where(field => entry[field.Field].Length > 0)
                .Select(field => field.Label + ": " + (field.Field == "Const" ? ConstellationName(entry[field.Field]) : entry[field.Field])).ToArray();
            NoteLines = new[] { "NED notes", "OpenNGC notes" }.Where(field => entry[field].Length > 0)
                .Select(field => field + ": " + entry[field]).ToArray();
        }

        private static string ConstellationName(string abbreviation)
            => KSA.StarDesignations.ConstellationFullName(abbreviation) is { Length: > 0 } name ? name : throw new InvalidDataException($"Unknown OpenNGC constellation '{abbreviation}'.");
    }

    /// <summary>
    /// One catalog record. All validation runs in the constructor, so a constructed Entry has a
    /// known type, a positive Messier number if it has one, and coordinates that are either valid
    /// or null.
    /// </summary>
    internal sealed class Entry
    {
        private readonly IReadOnlyDictionary<string, string> _fields;
        private Details? _details;
        /// <summary>
        /// Holds one bit per CatalogKind value other than All; it is set in the constructor and
        /// read by InCatalog.
        /// </summary>
        private readonly int _catalogMask;

        public long Id { get; }
        public bool IsAddendum { get; }
        /// <summary>
        /// The indexer accepts only names from Header; any other key throws KeyNotFoundException.
        /// </summary>
        public string this[string field] => _fields[field];
        public string Name => this["Name"];
        public string Type => this["Type"];
        public string TypeName { get; }
        public double? RaHours { get; }
        public double? DecDegrees { get; }
        public double? Magnitude { get; }
        public string MagnitudeBand { get; }
        public double? DistanceLightYears { get; }
        /// <summary>
        /// Records typed as duplicate or nonexistent are never drawable, even when they have
        /// coordinates.
        /// </summary>
        public bool CanDraw => RaHours is not null && DecDegrees is not null && Type is not ("Dup" or "NonEx");
        public string[] Identifiers { get; }
        public string Label { get; }
        public string SelectableLabel { get; }
        public int? MessierNumber { get; }
        public string MessierLabel { get; }
        public string MessierSelectableLabel { get; }
        /// <summary>
        /// Built on first access and reused afterwards, so any exception thrown while building
        /// details surfaces at that access.
        /// </summary>
        public Details DisplayDetails => _details ??= new Details(this);
        internal string SearchText { get; }

        internal Entry(long id, string[] fields, bool addendum)
        {
            Id = id;
            IsAddendum = addendum;
            _fields = Header.Select((name, index) => (name, value: fields[index])).ToDictionary(pair => pair.name, pair => pair.value, StringComparer.Ordinal);
            if (Name.Length == 0 || !Types.Any(t => t.Abbreviation == Type)) throw new InvalidDataException($"Invalid OpenNGC name/type: '{Name}' / '{Type}'.");
            // The Any check above guarantees that exactly one Types entry matches, so Single
            // cannot fail here.
            TypeName = Types.Single(t => t.Abbreviation == Type).Label;
            if (Name.StartsWith("NGC", StringComparison.Ordinal) || this["NGC"].Length > 0) _catalogMask |= 1 << (int)CatalogKind.NGC;
            if (Name.StartsWith("IC", StringComparison.Ordinal) || this["IC"].Length > 0) _catalogMask |= 1 << (int)CatalogKind.IC;
            // A record belongs to Messier if it has an M value or if its name is "M" followed by a
            // digit. This is the same condition that sets MessierNumber below.
            if (this["M"].Length > 0 || (Name.StartsWith("M", StringComparison.Ordinal) && Name.Length > 1 && char.IsDigit(Name[1]))) _catalogMask |= 1 << (int)CatalogKind.Messier;
            if (IsAddendum) _catalogMask |= 1 << (int)CatalogKind.Other;

            RaHours = ParseAngle(this["RA"], true);
            DecDegrees = ParseAngle(this["Dec"], false);
            // V is preferred and B is the fallback. MagnitudeBand records which one was used, or
            // is empty when neither is present.
            Magnitude = Number(this["V-Mag"], "magnitude") ?? Number(this["B-Mag"], "magnitude");
            MagnitudeBand = Number(this["V-Mag"], "magnitude") is not null ? "V" : Magnitude is not null ? "B" : "";
            // A zero, negative or missing parallax leaves DistanceLightYears null.
            if (Number(this["Pax"], "parallax") is { } parallax && parallax > 0)
            {
                // 1000 divided by the parallax gives parsecs when the parallax is in
                // milliarcseconds; a parallax of 4 gives 250 parsecs before conversion. A finite
                // but tiny parallax such as 1e-320 makes the quotient infinite, which the next
                // check rejects.
                var value = 1000d / parallax * GameStarSpace.LightYearsPerParsec;
                if (!double.IsFinite(value)) throw new InvalidDataException($"OpenNGC parallax '{this["Pax"]}' for {Name} produces a nonfinite distance.");
                DistanceLightYears = value;
            }

            var identifiers = new List<string> { Name };
            AddIdentifiers(identifiers, "M", this["M"]);
            AddIdentifiers(identifiers, "NGC", this["NGC"]);
            AddIdentifiers(identifiers, "IC", this["IC"]);
            identifiers.AddRange(this["Identifiers"].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Name comes first and Distinct keeps the first occurrence, so the record's own name
            // leads the list and later case-variant duplicates are dropped.
            Identifiers = identifiers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Label = Name
                + (this["M"].Length > 0 ? " / M" + this["M"] : "")
                + (this["Common names"].Length > 0 ? " - " + this["Common names"] : "");
            // The Id suffix keeps the string distinct for each entry even when two entries have
            // the same Label.
            SelectableLabel = $"{Label}##DeepSky{Id}";
            // A name such as "M40" supplies the number itself; otherwise the M column is used.
            var messier = Name.StartsWith("M", StringComparison.Ordinal) && Name.Length > 1 && char.IsAsciiDigit(Name[1])
                ? Name[1..] : this["M"];
            if (messier.Length > 0)
            {
                // NumberStyles.None allows digits only, so "040" parses as 40, while a sign, a
                // space or a letter such as "1a" throws.
                if (!int.TryParse(messier, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number <= 0)
                    throw new InvalidDataException($"Invalid OpenNGC Messier number '{messier}' for {Name}.");
                MessierNumber = number;
            }
            MessierLabel = MessierNumber is { } messierNumber ? $"M{messierNumber} - {Label}" : Label;
            MessierSelectableLabel = $"{MessierLabel}##DeepSky{Id}";
            // Each identifier is normalized alone, so the spaces between them stay and a term
            // cannot match across two identifiers.
            SearchText = string.Join(" ", Identifiers.Append(this["Common names"]).Select(Normalize));
        }

        public bool InCatalog(CatalogKind kind)
        {
            if (kind is not (CatalogKind.All or CatalogKind.NGC or CatalogKind.IC or CatalogKind.Messier or CatalogKind.Other)) throw new ArgumentOutOfRangeException(nameof(kind));
            // For example, NGC is value 1 and tests bit 2, while Other is value 4 and tests bit
            // 16.
            return kind == CatalogKind.All || (_catalogMask & 1 << (int)kind) != 0;
        }
    }

    /// <summary>
    /// Splits a comma list and prefixes each item, so an NGC value of "224, 225" adds "NGC224" and
    /// "NGC225".
    /// </summary>
    private static void AddIdentifiers(List<string> identifiers, string prefix, string value)
    {
        foreach (var item in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            identifiers.Add(prefix + item);
    }

    /// <summary>
    /// An empty text means the value is absent and gives null. Any other text must parse to a
    /// finite number, or the method throws.
    /// </summary>
    private static double? Number(string text, string field = "magnitude")
    {
        if (text.Length == 0) return null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : throw new InvalidDataException($"Invalid OpenNGC {field} '{text}'.");
    }

    /// <summary>
    /// Parses "h:m:s" or "±d:m:s" into decimal hours or degrees, or returns null for an empty text.
    /// For example, "05:34:31.94" gives 5 + 34/60 + 31.94/3600 ≈ 5.5755, and "-05:23:28" gives
    /// about -5.3911.
    /// </summary>
    private static double? ParseAngle(string text, bool ra)
    {
        if (text.Length == 0) return null;
        // The sign is removed before splitting, so the first part must be plain digits; only the
        // seconds may have a decimal point.
        var parts = text[0] is '+' or '-' ? text[1..].Split(':') : text.Split(':');
        if (parts.Length != 3 || !double.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            || !double.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            || !double.TryParse(parts[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var second)
            || !double.IsFinite(second)
            || minute is < 0 or >= 60 || second is < 0 or >= 60)
            throw new InvalidDataException($"Invalid OpenNGC coordinate '{text}'.");
        var value = hour + minute / 60 + second / 3600;
        // Right ascension must be unsigned and below 24, and declination must be at most 90 in
        // magnitude. The sign is checked separately because value is computed before the sign is
        // applied.
        if (ra ? text.StartsWith('-') || value >= 24 : value > 90)
            throw new InvalidDataException($"Out-of-range OpenNGC coordinate '{text}'.");
        return text.StartsWith('-') ? -value : value;
    }
}
