/*
 * Loads a comma-separated star catalog, groups its rows into multiple-star systems keyed by the
 * primary's ID, and supplies the geometry and filters used to plot one system. Load checks each
 * row's shape, ID and group, builds each System from its members and parsed measures, and can also
 * read a list of confirmed primaries. Layout turns a system's theta/rho measures, and optionally
 * raw RA/Dec, into east/north offsets from the primary in arcseconds. PlotPosition and
 * PlotScaleBar map those offsets to pixels, and PlaceLabels keeps label text clear of stars and of
 * labels already placed. The remaining predicates decide which components are listed or drawn.
 */
using System.Globalization;
using System.Numerics;

namespace OhMyStars;

internal sealed class MultipleStarCatalog
{
    /// <summary>
    /// Sorted by primary ID; each system's Members lists the primary first.
    /// </summary>
    public IReadOnlyList<System> Systems { get; }
    /// <summary>
    /// Every catalog row keyed by its positive, unique ID, including stars that belong to no
    /// system.
    /// </summary>
    public IReadOnlyDictionary<long, Star> Stars { get; }
    /// <summary>
    /// IDs of primaries confirmed by the optional review file; empty when no review file is given.
    /// </summary>
    public IReadOnlySet<long> DefinitivelyCorrectPrimaries { get; }

    private MultipleStarCatalog(
        IReadOnlyList<System> systems,
        IReadOnlyDictionary<long, Star> stars,
        HashSet<long> definitivelyCorrectPrimaries)
    {
        Systems = systems;
        Stars = stars;
        DefinitivelyCorrectPrimaries = definitivelyCorrectPrimaries;
    }

    /// <summary>
    /// Reads the catalog, checks it, and builds the systems, throwing InvalidDataException on the
    /// first bad header, row, group or review line, so a catalog is either fully loaded or not
    /// loaded at all.
    /// </summary>
    public static MultipleStarCatalog Load(
        string path,
        string? definitiveSystemsPath = null,
        string? approvalOverridesPath = null)
    {
        // Quoted fields are honoured and whitespace is kept as-is, because later checks compare
        // raw text such as system_id against primary_oms_id.
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(path)
        {
            TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };

        parser.SetDelimiters(",");
        string[] header = parser.ReadFields()
            ?? throw new InvalidDataException("Empty curated catalog.");
        // Maps each header name to its index. A repeated header name makes ToDictionary throw.
        var columns = header
            .Select((name, index) => (name, index))
            .ToDictionary(p => p.name, p => p.index, StringComparer.Ordinal);
        string[] required =
        [
            "oms_id", "system_id", "primary_oms_id", "component", "component_label",
            "ra", "dec", "mag", "absmag", "ci", "dist", "hip", "hd",
            "h", "stf", "stt", "bds", "wds_id", "proper", "bayer", "con", "spect",
            "radec_source", "relationships", "theta_deg", "rho_arcsec",
            "measurement_year", "wds_source_line", "mag_src", "rv", "pmra", "pmdec",
            "vx", "vy", "vz", "id", "tyc", "gaia", "hyg", "hr", "gl", "flam", "bu"
        ];
        // Any missing name would otherwise surface as a KeyNotFoundException inside Star's indexer
        // much later, so all columns are checked up front.
        foreach (string column in required)
        {
            if (!columns.ContainsKey(column))
                throw new InvalidDataException($"Curated catalog is missing '{column}'. Regenerate with the current CatalogBuilder.");
        }

        var byOmsGroup = new Dictionary<long, List<Star>>();
        var seenOmsIds = new HashSet<long>();
        var stars = new Dictionary<long, Star>();

        while (!parser.EndOfData)
        {
            // Captured before ReadFields advances the parser, so the error message names the line
            // the bad row started on.
            long line = parser.LineNumber;
            string[] fields = parser.ReadFields()
                ?? throw new InvalidDataException("Missing catalog row.");
            if (fields.Length != header.Length)
                throw new InvalidDataException($"Incorrect catalog field count at line {line}.");
            // Seen IDs catch duplicates before stars.Add would throw a less specific error.
            if (!long.TryParse(fields[columns["oms_id"]], out long omsId)
                || omsId <= 0
                || !seenOmsIds.Add(omsId))
                throw new InvalidDataException("Invalid or duplicate OMS ID.");
            string systemId = fields[columns["system_id"]];
            var star = new Star(fields, columns);
            stars.Add(omsId, star);
            // A row with an empty system_id is a standalone star: it is kept in Stars but belongs
            // to no system.
            if (systemId.Length == 0)
                continue;
            // A grouped row's primary_oms_id must match its system_id text exactly, so a group's
            // ID is the ID of its primary.
            if (!long.TryParse(systemId, out long omsGroup)
                || omsGroup <= 0
                || fields[columns["primary_oms_id"]] != systemId)
                throw new InvalidDataException($"Invalid group for OMS {omsId}.");
            if (!byOmsGroup.TryGetValue(omsGroup, out var rows))
                byOmsGroup[omsGroup] = rows = [];
            // Parses every numeric column once so that a malformed number fails the load here
            // instead of during plotting; the values are discarded.
            foreach (string numeric in new[] { "ra", "dec", "mag", "absmag", "ci", "dist", "rv", "pmra", "pmdec", "vx", "vy", "vz" })
                _ = star.Number(numeric);
            rows.Add(star);
        }

        var systems = new List<System>();
        foreach (var (id, members) in byOmsGroup)
        {
            // SingleOrDefault also throws if two members somehow share the group's ID, though the
            // duplicate check above already rules that out.
            var primary = members.SingleOrDefault(s => s.Id == id)
                ?? throw new InvalidDataException($"Missing primary OMS {id}.");
            // The primary must be P or U, and component labels must be unique within the system
            // because Layout and the label maps key by label.
            if ((primary.Role is not ("P" or "U"))
                || members.Select(s => s.Label).Distinct(StringComparer.Ordinal).Count() != members.Count)
                throw new InvalidDataException($"Invalid primary/component labels in OMS system {id}.");
            var measures = new List<Measure>();
            foreach (Star star in members)
            {
                if (star.Role is not ("P" or "C" or "V" or "Q" or "U"))
                    throw new InvalidDataException($"Invalid component role for OMS {star.Id}.");
                // relationships holds "|"-separated "reference>companion" pairs, one per measure.
                string[] relations = Split(star["relationships"]);
                // With no relationships, Split turns empty measure columns into empty arrays so
                // they align. With relationships, plain Split('|') keeps empty slots: "A>B|A>C"
                // with theta "12|" gives ["12", ""], and the second theta becomes null.
                var values = new[] { "theta_deg", "rho_arcsec", "measurement_year", "wds_source_line" }
                    .Select(name => relations.Length == 0 ? Split(star[name]) : star[name].Split('|')).ToArray();
                // Order matters: values[0..3] are theta, rho, year and source line, and each must
                // have one entry per relationship.
                if (values.Any(v => v.Length != relations.Length))
                    throw new InvalidDataException($"Misaligned measurements for OMS {star.Id}.");
                for (int i = 0; i < relations.Length; i++)
                {
                    string[] ends = relations[i].Split('>');
                    // Each relationship must split into exactly two non-empty ends, and its source
                    // line must be a positive integer; theta, rho and year may be empty.
                    if (ends.Length != 2 || ends.Any(string.IsNullOrEmpty) ||
                        !int.TryParse(values[3][i], out int sourceLine) || sourceLine <= 0)
                        throw new InvalidDataException($"Invalid relationship for OMS {star.Id}.");
                    measures.Add(new Measure(ends[0], ends[1],
                        ParseNumber(values[0][i]), ParseNumber(values[1][i]),
                        ParseNumber(values[2][i]), sourceLine));
                }
            }
            // Members are ordered primary first, then by label. Measures are ordered newest year
            // first, with null years last, then by source line, so Layout tries recent measures
            // before older ones.
            systems.Add(new System(primary,
                members.OrderBy(s => s.Id == id ? 0 : 1).ThenBy(s => s.Label, StringComparer.Ordinal).ToArray(),
                measures.OrderByDescending(m => m.Year).ThenBy(m => m.SourceLine).ToArray()));
        }

        // Stays empty when no review path is given.
        var definitives = new HashSet<long>();
        if (definitiveSystemsPath is not null)
        {
            using var review = new Microsoft.VisualBasic.FileIO.TextFieldParser(definitiveSystemsPath)
            {
                TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited,
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = false
            };
            review.SetDelimiters(",");
            string[]? reviewHeader = review.ReadFields();
            // The header must be exactly these three names in this order.
            if (reviewHeader is null || !reviewHeader.AsSpan().SequenceEqual(["primary_oms_id", "wds_id", "name"]))
                throw new InvalidDataException("Invalid definitively-correct systems header.");
            while (!review.EndOfData)
            {
                long line = review.LineNumber;
                string[] row = review.ReadFields()
                    ?? throw new InvalidDataException("Missing system review row.");
                // NumberStyles.None rejects signs and spaces. The row is accepted only if it names
                // a catalog star with role P whose system_id text and wds_id both match the row,
                // and whose name is not blank. A second row for the same primary is rejected.
                if (row.Length != 3 || !long.TryParse(row[0], NumberStyles.None, CultureInfo.InvariantCulture, out long id)
                    || !stars.TryGetValue(id, out Star? star) || star.Role != "P"
                    || star["system_id"] != row[0] || star["wds_id"] != row[1]
                    || string.IsNullOrWhiteSpace(row[2])
                    || !definitives.Add(id))
                    throw new InvalidDataException($"Invalid or duplicate definitively-correct primary at line {line}.");
            }
        }

        return new MultipleStarCatalog(systems.OrderBy(s => s.Primary.Id).ToArray(), stars, definitives);
    }

    /// <summary>
    /// Unlike string.Split, an empty string yields an empty array, so an empty column means zero
    /// entries.
    /// </summary>
    private static string[] Split(string value) =>
        value.Length == 0 ? [] : value.Split('|');

    /// <summary>
    /// Empty means missing and gives null. Anything else must parse in invariant culture to a
    /// finite value, so text like "NaN" or "Infinity" is rejected.
    /// </summary>
    private static double? ParseNumber(string value)
    {
        if (value.Length == 0)
            return null;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            || !double.IsFinite(parsed))
            throw new InvalidDataException($"Invalid catalog numeric value '{value}'.");
        return parsed;
    }

    /// <summary>
    /// One catalog row read by column name. The column map is shared by every star from the same
    /// load.
    /// </summary>
    internal sealed class Star
    {
        private readonly string[] _fields;
        private readonly IReadOnlyDictionary<string, int> _columns;

        public Star(string[] fields, IReadOnlyDictionary<string, int> columns) => (_fields, _columns) = (fields, columns);
        public string this[string name] => _fields[_columns[name]];
        /// <summary>
        /// Parsed again on every call; Load has already checked that it is a positive long.
        /// </summary>
        public long Id => long.Parse(this["oms_id"], CultureInfo.InvariantCulture);
        public string Label => this["component_label"];
        /// <summary>
        /// A position sourced from WDS is what IsEntryVisible hides, and what ListLabel marks with
        /// a leading "*".
        /// </summary>
        public bool IsWdsPosition => this["radec_source"] == "WDS";
        public string ListLabel => IsWdsPosition ? "*" + Label : Label;
        public string Role => this["component"];
        /// <summary>
        /// True only for grouped rows other than the primary.
        /// </summary>
        public bool IsSystemCompanion => this["system_id"].Length > 0 && this["primary_oms_id"] != this["oms_id"];
        /// <summary>
        /// Roles other than V, Q and U show their raw relationship pairs.
        /// </summary>
        public string RelationshipDisplay => Role switch
        {
            "V" => "(Visual)",
            "Q" => "(Visual ?)",
            "U" => "(Relationship Unknown)",
            _ => this["relationships"]
        };
        public double? Number(string name) => ParseNumber(this[name]);
    }

    /// <summary>
    /// One theta/rho observation from Reference to Companion. Either end may be a leaf label or a
    /// group name that Layout resolves.
    /// </summary>
    internal sealed record Measure(string Reference, string Companion, double? Theta, double? Rho, double? Year, int SourceLine);
    internal sealed record System(Star Primary, IReadOnlyList<Star> Members, IReadOnlyList<Measure> Measures);

    /// <summary>
    /// An offset from the primary in arcseconds, with east and north positive.
    /// </summary>
    internal readonly record struct Offset(double East, double North);

    /// <summary>
    /// Greedily places one label per star, in input order, at the candidate spot with the least
    /// overlap with earlier labels and with every star disc, breaking ties by distance from the
    /// star. Results are indexed like the input.
    /// </summary>
    public static LabelPosition[] PlaceLabels(
        IReadOnlyList<PlotLabel> stars, float width, float height)
    {
        var occupied = new List<(float x, float y, float width, float height)>();
        var ordered = new LabelPosition[stars.Count];
        for (int i = 0; i < stars.Count; i++)
        {
            PlotLabel star = stars[i];
            // FirstOrDefault(star) falls back to the star itself when it is the only one, which
            // sends it to the coincident-point branch below.
            PlotLabel nearest = stars.Where((a, index) => index != i)
                .OrderBy(other => Math.Pow(other.X - star.X, 2) + Math.Pow(other.Y - star.Y, 2))
                .FirstOrDefault(star);
            // The preferred direction points away from the nearest neighbour. When they coincide,
            // the golden angle times the index (about 137.5 degrees per step) spreads stacked
            // stars' labels apart.
            double preferredAngle = nearest.X == star.X && nearest.Y == star.Y
                ? i * Math.PI * (3 - Math.Sqrt(5))
                : Math.Atan2(star.Y - nearest.Y, star.X - nearest.X);
            LabelPosition best = default;
            double bestScore = double.PositiveInfinity;
            double bestOverlap = double.PositiveInfinity;
            // Scores one candidate spot. It is clamped inside a 2-pixel margin, and overlap is the
            // summed intersection area with padded occupied labels and padded star discs,
            // including this star's own disc.
            void Place(float x, float y)
            {
                x = Math.Clamp(x, 2, Math.Max(2, width - star.Width - 2));
                y = Math.Clamp(y, 2, Math.Max(2, height - star.Height - 2));
                double overlap = 0;
                foreach ((float ox, float oy, float ow, float oh) in occupied)
                    overlap += Math.Max(0, Math.Min(x + star.Width + 2, ox + ow) - Math.Max(x - 2, ox)) *
                               Math.Max(0, Math.Min(y + star.Height + 2, oy + oh) - Math.Max(y - 2, oy));
                foreach (PlotLabel other in stars)
                    overlap += Math.Max(0, Math.Min(x + star.Width, other.X + other.Radius + 2) - Math.Max(x, other.X - other.Radius - 2)) *
                               Math.Max(0, Math.Min(y + star.Height, other.Y + other.Radius + 2) - Math.Max(y, other.Y - other.Radius - 2));
                double dx = x + star.Width / 2f - star.X;
                double dy = y + star.Height / 2f - star.Y;
                double distance = dx * dx + dy * dy;
                // Less overlap always wins; distance matters only between equal overlaps.
                if (overlap < bestOverlap || (overlap == bestOverlap && distance < bestScore))
                {
                    bestOverlap = overlap;
                    bestScore = distance;
                    best = new LabelPosition(x, y);
                }
            }
            // Eight candidates at 45-degree steps around the star, starting at the preferred
            // angle. Each label centre sits the star radius plus 5 pixels plus half the label size
            // out.
            for (int radial = 0; radial < 8; radial++)
            {
                double angle = preferredAngle + radial * Math.PI / 4;
                float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
                Place(
                    star.X + dx * (star.Radius + 5 + star.Width / 2) - star.Width / 2,
                    star.Y + dy * (star.Radius + 5 + star.Height / 2) - star.Height / 2);
            }
            // Only if every ring spot collides does it scan the whole plot on a grid stepping
            // label height + 4 down and max(4, width/2) across. This can cost much more, and the
            // best spot may still overlap.
            if (bestOverlap > 0)
            {
                for (float y = 2; y + star.Height <= height - 2; y += star.Height + 4)
                    for (float x = 2; x + star.Width <= width - 2; x += Math.Max(4, star.Width / 2))
                        Place(x, y);
            }
            ordered[i] = best;
            // Stored with 2 pixels of padding, so later labels keep a gap from this one.
            occupied.Add((best.X, best.Y, star.Width + 2, star.Height + 2));
        }
        return ordered;
    }

    /// <summary>
    /// Fixes the primary at (0,0), then repeatedly propagates offsets through measures until a full
    /// pass adds nothing. Components that no chain reaches are left out of the result. Labels
    /// placed by the RA/Dec fallback, or reached through them, are added to approximateLabels.
    /// </summary>
    public static Dictionary<string, Offset> Layout(
        System system, bool approximateGroups = true, bool approximateCoordinates = false,
        ISet<string>? approximateLabels = null)
    {
        var labels = system.Members.Select(s => s.Label).ToHashSet(StringComparer.Ordinal);
        var layout = new Dictionary<string, Offset>(StringComparer.Ordinal)
        {
            [system.Primary.Label] = default
        };
        var approximated = new HashSet<string>(StringComparer.Ordinal);
        bool solved;
        do
        {
            solved = false;
            foreach (Measure measure in system.Measures)
            {
                // Group names resolve to one member only when approximateGroups is set; otherwise
                // only exact labels count.
                string? reference = Endpoint(measure.Reference);
                string? companion = Endpoint(measure.Companion);
                // A measure is skipped if an end is unresolved, both ends resolve to the same
                // label, theta is missing or outside 0..360, or rho is not positive.
                if (reference is null || companion is null || reference == companion
                    || measure.Theta is not { } theta || theta is < 0 or > 360 || measure.Rho is not > 0)
                    continue;
                // Theta is a position angle measured from north through east, so east takes the
                // sine and north the cosine. For example, theta 90 and rho 2 gives (2, 0).
                double radians = theta * Math.PI / 180;
                var relative = new Offset(measure.Rho.Value * Math.Sin(radians), measure.Rho.Value * Math.Cos(radians));
                // Only a measure with exactly one placed end is used, and the first one found
                // wins. Because Measures is newest first, newer measures take priority, and a
                // placed position is never overwritten.
                if (layout.TryGetValue(reference, out Offset fromReference) && !layout.ContainsKey(companion))
                {
                    layout[companion] = new Offset(fromReference.East + relative.East, fromReference.North + relative.North);
                    if (approximated.Contains(reference)) approximated.Add(companion);
                    solved = true;
                }
                else if (layout.TryGetValue(companion, out Offset fromCompanion) && !layout.ContainsKey(reference))
                {
                    // Solving in reverse subtracts the relative offset from the known companion.
                    layout[reference] = new Offset(fromCompanion.East - relative.East, fromCompanion.North - relative.North);
                    if (approximated.Contains(companion)) approximated.Add(reference);
                    solved = true;
                }
            }
            // Only when measures stall does it place a single star from its RA/Dec. Then it breaks
            // and loops again, so that measures from that star can place others before any more
            // coordinate fallbacks.
            if (!solved && approximateCoordinates)
            {
                foreach (Star star in system.Members)
                {
                    if (layout.ContainsKey(star.Label) || CoordinateOffset(system.Primary, star) is not { } offset)
                        continue;
                    layout[star.Label] = offset;
                    approximated.Add(star.Label);
                    solved = true;
                    break;
                }
            }
        } while (solved);
        approximateLabels?.UnionWith(approximated);
        return layout;

        // Exact labels win. Otherwise a group name resolves to one member.
        string? Endpoint(string endpoint) =>
            labels.Contains(endpoint)
                ? endpoint
                : !approximateGroups
                    ? null
                : GroupMember(system, labels, endpoint);
    }

    // An all-uppercase group name like "AB" matches any label starting with A or B. Anything else
    // must be a strict prefix not ending in a digit, so "Aa" matches "Aa1". The primary is
    // preferred, then ordinal order.
    private static string? GroupMember(System system, IEnumerable<string> labels, string endpoint) =>
        labels.Where(leaf =>
                endpoint.All(char.IsUpper)
                    ? endpoint.Contains(leaf[0])
                    : leaf.StartsWith(endpoint, StringComparison.Ordinal)
                        && leaf.Length > endpoint.Length && !char.IsDigit(endpoint[endpoint.Length - 1]))
            .OrderBy(label => label == system.Primary.Label ? 0 : 1)
            .ThenBy(label => label, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Projects the star onto a plane around the primary so that the offset's length equals the
    /// true angular separation in arcseconds, with east and north positive. RA is in hours and Dec
    /// in degrees. Returns null if any coordinate is missing.
    /// </summary>
    private static Offset? CoordinateOffset(Star primary, Star star)
    {
        if (primary.Number("ra") is not {} rightAscension1
            || primary.Number("dec") is not {} declination1
            || star.Number("ra") is not {} rightAscension2
            || star.Number("dec") is not {} declination2)
            return null;
        // An out-of-range coordinate throws rather than giving a silently wrong plot.
        if (rightAscension1 is < 0 or >= 24 || rightAscension2 is < 0 or >= 24
            || declination1 is < -90 or > 90 || declination2 is < -90 or > 90)
            throw new InvalidDataException("Out-of-range RA/Dec in multiple-star plot.");
        // Hours become radians: 24 h is 2π, so each hour is π/12.
        double deltaRightAscension = (rightAscension2 - rightAscension1) * Math.PI / 12;
        double secondDeclination = declination2 * Math.PI / 180;
        double firstDeclination = declination1 * Math.PI / 180;
        double x = Math.Cos(secondDeclination) * Math.Sin(deltaRightAscension);
        double y = Math.Cos(firstDeclination) * Math.Sin(secondDeclination)
            - Math.Sin(firstDeclination) * Math.Cos(secondDeclination) * Math.Cos(deltaRightAscension);
        double cosP = Math.Sin(firstDeclination) * Math.Sin(secondDeclination)
            + Math.Cos(firstDeclination) * Math.Cos(secondDeclination) * Math.Cos(deltaRightAscension);
        double r = Math.Sqrt(x * x + y * y);
        // Scales the unit direction so that its length is the separation angle atan2(r, cosP),
        // then converts to arcseconds. For example, both stars at Dec 0 and 1/3600 h apart in RA
        // gives x about 15 arcseconds east. When r is 0, the factor 1 keeps the coincident point
        // at (0,0).
        double magnitude = (r > 0 ? Math.Atan2(r, cosP) / r : 1) * 180 / Math.PI * 3600;
        return new Offset(x * magnitude, y * magnitude);
    }

    /// <summary>
    /// Lists, in member order, every label that Layout did not place; empty when all are shown.
    /// </summary>
    public static string MissingPositionText(
        IEnumerable<Star> members, IReadOnlyDictionary<string, Offset> layout)
    {
        string text = string.Join(", ", members.Where(star => !layout.ContainsKey(star.Label)).Select(star => star.Label));
        return text.Length == 0 ? "" : "Not Shown - " + text;
    }

    public static bool HasNoPositionData(Star star, System system)
    {
        // The primary and stars with their own RA/Dec are never flagged. Measures count here on
        // rho alone, with the same group matching as Layout: a group name counts only for the one
        // member it resolves to.
        return star.Id != system.Primary.Id && star.IsWdsPosition
            && (star.Number("ra") is null || star.Number("dec") is null)
            && !system.Measures.Any(measure => measure.Rho is > 0
                && (Endpoint(star, measure.Reference) || Endpoint(star, measure.Companion)));
        // A group name counts only if no member has that exact label and the group resolves to
        // this star.
        bool Endpoint(Star star, string endpoint) => endpoint == star.Label ||
            system.Members.All(member => member.Label != endpoint)
            && GroupMember(system, system.Members.Select(member => member.Label), endpoint) == star.Label;
    }

    /// <summary>
    /// Null, NaN and infinite magnitudes fail; a value equal to the cutoff passes.
    /// </summary>
    public static bool IsWithinMagnitudeCutoff(double? magnitude, double cutoff) =>
        magnitude is { } value && double.IsFinite(value) && value <= cutoff;

    public static bool IsWithinCenterRadius(
        double x, double y, double centerX, double centerY, double screenHeight, double radiusPercent)
    {
        // The percentage is clamped to 0..50 of screen height, so the circle's diameter never
        // exceeds the screen height.
        double radius = screenHeight * Math.Clamp(radiusPercent, 0, 50) / 100;
        double dx = x - centerX;
        double dy = y - centerY;
        return dx * dx + dy * dy <= radius * radius;
    }

    /// <summary>
    /// The primary is never dim, and neither is a star with no magnitude.
    /// </summary>
    public static bool IsDimComponent(Star star, Star primary, double cutoff) =>
        star.Id != primary.Id
            && star.Number("mag") is { } magnitude && magnitude > cutoff;

    /// <summary>
    /// V roles and WDS-only positions are hidden only when their flag is set.
    /// </summary>
    public static bool IsEntryVisible(Star star, bool excludeWdsOnly, bool excludeVisual = false) =>
        (!excludeWdsOnly || !star.IsWdsPosition)
        && (!excludeVisual || star.Role != "V");

    /// <summary>
    /// A system qualifies when its primary passes the entry filters and at least one other member
    /// passes them without being dim.
    /// </summary>
    public static bool HasEligibleCompanion(
        System system, double cutoff, bool excludeWdsOnly = false, bool excludeVisual = false) =>
        IsEntryVisible(system.Primary, excludeWdsOnly, excludeVisual)
        && system.Members.Any(star => star.Id != system.Primary.Id
            && IsEntryVisible(star, excludeWdsOnly, excludeVisual) && !IsDimComponent(star, system.Primary, cutoff));

    /// <summary>
    /// The entry filters always apply first. After that the primary is always shown, and for others
    /// a per-star override replaces the magnitude test.
    /// </summary>
    public static bool IsPlotVisible(
        Star star, Star primary, double cutoff,
        IReadOnlyDictionary<long, bool> overrides, bool excludeWdsOnly = false, bool excludeVisual = false) =>
        IsEntryVisible(star, excludeWdsOnly, excludeVisual) && (star.Id == primary.Id
            || (overrides.TryGetValue(star.Id, out bool included) ? included : !IsDimComponent(star, primary, cutoff)));

    /// <summary>
    /// Fits the extent into half the plot size minus a 36-pixel margin, then applies zoom. A
    /// non-positive extent falls back to zoom pixels per arcsecond.
    /// </summary>
    private static double PlotPixelsPerArcsecond(double extent, double size, double zoom) =>
        extent > 0 ? (size * .5 - 36) / extent * zoom : zoom;

    /// <summary>
    /// Picks the largest power-of-ten length in arcseconds that fits in size minus 24 pixels. For
    /// example, extent 10, size 400 and zoom 1 gives 16.4 px/arcsec, and 376/16.4 ≈ 22.9 gives a
    /// bar of 10 arcseconds, 164 pixels long. Null when the inputs cannot produce a scale.
    /// </summary>
    public static (double Arcseconds, double Pixels)? PlotScaleBar(
        double extent, double size, double zoom)
    {
        if (extent <= 0 || size <= 72 || zoom <= 0)
            return null;
        double pixelsPerArcsecond = PlotPixelsPerArcsecond(extent, size, zoom);
        double targetPixels = size - 24;
        double scaleMagnitude = Math.Pow(10, Math.Floor(Math.Log10(targetPixels / pixelsPerArcsecond)));
        return (scaleMagnitude, scaleMagnitude * pixelsPerArcsecond);
    }

    /// <summary>
    /// Subtracts the pan, scales, and centres. East maps to smaller x and north to smaller y, so on
    /// a y-down screen north is up and east is to the left.
    /// </summary>
    public static Offset PlotPosition(Offset offset, double extent, double size, double zoom, Offset pan)
    {
        double pixelsPerArcsecond = PlotPixelsPerArcsecond(extent, size, zoom);
        return new Offset(
            size * .5 - (offset.East - pan.East) * pixelsPerArcsecond,
            size * .5 - (offset.North - pan.North) * pixelsPerArcsecond);
    }

    /// <summary>
    /// Returns the size of the star's velocity relative to the primary. It uses the full vx/vy/vz
    /// vectors when both stars have all three. Otherwise it builds the velocity from proper motions
    /// and distances, plus radial velocity when both have it. Null for the primary instance itself
    /// or when neither route has enough data.
    /// </summary>
    public static double? RelativeProperMotionMagnitude(Star star, Star primary)
    {
        if (ReferenceEquals(star, primary))
            return null;
        double? vx = star.Number("vx") is { } starVx && primary.Number("vx") is { } primaryVx
            ? starVx - primaryVx : null;
        double? vy = star.Number("vy") is { } starVy && primary.Number("vy") is { } primaryVy
            ? starVy - primaryVy : null;
        double? vz = star.Number("vz") is { } starVz && primary.Number("vz") is { } primaryVz
            ? starVz - primaryVz : null;
        // The three differences only gate this branch; the length is recomputed in single
        // precision from the raw components.
        if (vx is { } deltaVx && vy is { } deltaVy && vz is { } deltaVz)
        {
            var velocity = new Vector3(
                (float)star.Number("vx")!.Value,
                (float)star.Number("vy")!.Value,
                (float)star.Number("vz")!.Value);
            var primaryVelocity = new Vector3(
                (float)primary.Number("vx")!.Value,
                (float)primary.Number("vy")!.Value,
                (float)primary.Number("vz")!.Value);
            return (velocity - primaryVelocity).Length();
        }
        // Multiplies proper motion divided by 1000 by distance and 4.74047, the standard factor
        // converting arcseconds per year at a distance in parsecs into km/s. A missing distance
        // makes the result null.
        static double? Movement(Star s, string pm) =>
            s.Number(pm) is { } value ? value / 1000 * s.Number("dist") * 4.74047 : null;
        double? pmra = Movement(star, "pmra") is { } starRightAscensionMotion
            && Movement(primary, "pmra") is { } primaryRightAscensionMotion
            ? starRightAscensionMotion - primaryRightAscensionMotion : null;
        double? pmdec = Movement(star, "pmdec") is { } starDeclinationMotion
            && Movement(primary, "pmdec") is { } primaryDeclinationMotion
            ? starDeclinationMotion - primaryDeclinationMotion : null;
        double? rv = star.Number("rv") is { } starRadialVelocity
            && primary.Number("rv") is { } primaryRadialVelocity
            ? starRadialVelocity - primaryRadialVelocity : null;
        // Both proper-motion differences are required; a missing radial-velocity difference counts
        // as zero rather than blocking the result.
        if (pmra is { } pmraDifference && pmdec is { } pmdecDifference)
        {
            double radialDifference = rv is { } radialVelocity ? radialVelocity : 0;
            return Math.Sqrt(
                pmraDifference * pmraDifference + pmdecDifference * pmdecDifference +
                radialDifference * radialDifference);
        }
        return null;
    }

    internal readonly record struct Target(long Id, float X, float Y);

    /// <summary>
    /// Returns the ID of the closest target within radius, counting a target exactly on the radius.
    /// Equal distances resolve to the lowest ID. Null when nothing is close enough.
    /// </summary>
    public static long? PickNearest(IEnumerable<Target> targets, float x, float y, float radius)
    {
        long? selected = null;
        float bestDistanceSquared = radius * radius;
        foreach (Target target in targets)
        {
            float dx = target.X - x, dy = target.Y - y;
            float distanceSquared = dx * dx + dy * dy;
            if (distanceSquared < bestDistanceSquared || (distanceSquared == bestDistanceSquared
                && (selected is null || target.Id < selected.Value)))
            {
                bestDistanceSquared = distanceSquared;
                selected = target.Id;
            }
        }
        return selected;
    }

    internal readonly record struct LabelPosition(float X, float Y);
    internal readonly record struct PlotLabel(float X, float Y, float Radius, float Width, float Height);
}
