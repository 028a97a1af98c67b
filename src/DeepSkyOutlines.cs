/*
 * Parses an outline file of RA/Dec lines with start, vertex and end commands into closed polygons,
 * then matches each polygon's name to a drawable catalog entry. A name is looked up first by its
 * normalized primary name, then by normalized identifier aliases. Malformed lines, nested or
 * unfinished outlines and an empty file raise InvalidDataException. Unmatched names are returned
 * sorted, along with counts of the source contours and coordinate lines.
 */
using System.Globalization;

namespace OhMyStars;

sealed class DeepSkyOutlines
{
    public Contour[] Contours { get; }
    public string[] UnmatchedNames { get; }
    public int SourceContourCount { get; }
    public int SourcePointCount { get; }

    DeepSkyOutlines(Contour[] contours, string[] unmatched, int contourCount, int pointCount)
    {
        Contours = contours; UnmatchedNames = unmatched; SourceContourCount = contourCount; SourcePointCount = pointCount;
    }

    public static DeepSkyOutlines Load(string path, DeepSkyCatalog catalog)
    {
        Dictionary<string, DeepSkyCatalog.Entry> unique = new(StringComparer.Ordinal);
        Dictionary<string, DeepSkyCatalog.Entry?> alias = new(StringComparer.Ordinal);
        foreach (var entry in catalog.Entries)
        {
            if (!entry.CanDraw) continue;
            // Dictionary.Add throws if two drawable entries normalize to the same name.
            unique.Add(DeepSkyCatalog.Normalize(entry.Name), entry);
            foreach (var value in entry.Identifiers)
            {
                var key = DeepSkyCatalog.Normalize(value);
                // An identifier claimed by two different entries becomes null and therefore never
                // matches.
                alias[key] = alias.TryGetValue(key, out var existing) && !ReferenceEquals(existing, entry) ? null : entry;
            }
        }
        var matched = new List<Contour>();
        var unmatched = new HashSet<string>(StringComparer.Ordinal);
        List<Coordinate>? points = null;
        string? current = null;
        var lineIndex = 0;
        var contourCount = 0;
        var pointCount = 0;
        foreach (var raw in File.ReadLines(path))
        {
            lineIndex++;
            // lineIndex is incremented before skipping so that error messages report real file
            // lines.
            if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith('#')) continue;
            // Null separators split on any whitespace.
            var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var ra) ||
                !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var dec) ||
                !double.IsFinite(ra) || !double.IsFinite(dec) || ra is < 0 or >= 24 || dec is < -90 or > 90)
                throw new InvalidDataException($"{path}:{lineIndex}: invalid outline coordinate.");
            var coordinate = new Coordinate(ra, dec);
            switch (parts[2])
            {
                case "start":
                    // A start line carries exactly one name token, and it cannot open while
                    // another outline is still open.
                    if (parts.Length != 4 || points is not null) throw new InvalidDataException($"{path}:{lineIndex}: invalid or nested outline start.");
                    current = parts[3];
                    points = [coordinate];
                    break;
                case "vertex":
                case "end":
                    if (parts.Length != 3 || points is null) throw new InvalidDataException($"{path}:{lineIndex}: outline vertex/end without start.");
                    points.Add(coordinate);
                    if (parts[2] == "end")
                    {
                        // A triangle must be written as A B C A: four entries, with the first
                        // equal to the last and three distinct points.
                        if (points.Count < 4 || points[0] != points[^1] || points.Distinct().Count() < 3)
                            throw new InvalidDataException($"{path}:{lineIndex}: outline must be a closed polygon with at least three distinct points.");
                        contourCount++;
                        var key = DeepSkyCatalog.Normalize(current!);
                        // The unique primary name wins over an alias.
                        if (!unique.TryGetValue(key, out var entry)) entry = alias.GetValueOrDefault(key);
                        if (entry is null) unmatched.Add(current!);
                        else { points.RemoveAt(points.Count - 1); matched.Add(new(entry, current!, points.ToArray())); }
                        points = null;
                        current = null;
                    }
                    break;
                default:
                    throw new InvalidDataException($"{path}:{lineIndex}: unknown outline command '{parts[2]}'.");
            }
            // Counts every coordinate line, including start and end lines.
            pointCount++;
        }
        if (points is not null || contourCount == 0) throw new InvalidDataException(path + ": incomplete or empty outline catalog.");
        return new(matched.ToArray(), unmatched.Order(StringComparer.Ordinal).ToArray(), contourCount, pointCount);
    }

    internal readonly record struct Coordinate(double RaHours, double DecDegrees);

    internal sealed record Contour(DeepSkyCatalog.Entry Entry, string SourceName, Coordinate[] Points);
}
