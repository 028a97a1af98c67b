/*
 * Parses fixed-width ORB6 orbit lines into Orbit records, drops any pair that has more than one
 * solution, and indexes the remainder by WDS identifier. The private constructor means instances
 * come only from Load. Curves takes a catalog system, keeps the orbits whose two components are
 * members of it, have a layout offset for the reference and have a measure for the same pair, and
 * turns each into a closed polyline around the reference star's offset. TouchesCurve then tests a
 * circle against such a polyline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OhMyStars;

internal sealed class MultipleStarOrbits
{
    private readonly IReadOnlyDictionary<string, Orbit[]> _byWds;
    public IReadOnlyList<Orbit> Orbits { get; }

    private MultipleStarOrbits(IReadOnlyList<Orbit> orbits)
    {
        Orbits = orbits;
        // Ordinal grouping, so each WDS key maps to every retained orbit for that identifier.
        _byWds = orbits.GroupBy(o => o.Wds).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
    }

    public static MultipleStarOrbits Load(string path)
    {
        List<Orbit> orbits = [];
        var records = 0;
        foreach (var line in File.ReadLines(path))
        {
            // Only lines whose columns 19 to 28 match the five-digit, sign, four-digit pattern
            // count as records; all other lines are skipped uncounted.
            if (line.Length < 29 || !Regex.IsMatch(line[19..29], @"^\d{5}[+-]\d{4}$")) continue;
            records++;
            // A recognized but short line aborts the whole load, rather than skipping just that
            // line.
            if (line.Length < 245) throw new InvalidDataException($"Truncated ORB6 record {records}.");
            // The grade must be 1 to 5, and the field at column 223 must be 2000 when it parses; a
            // blank field passes.
            if (N(233, 1) is not (>= 1 and <= 5) || N(223, 4) is { } equinox && equinox != 2000) continue;
            var label = Regex.Match(S(30, 14), @"^[A-Za-z]{1,4}\s*\d+\s*(.*)$");
            if (!label.Success) continue;
            var suffix = label.Groups[1].Value.Trim();
            if (suffix.Length == 0) suffix = "AB";
            string reference, companion;
            if (suffix == "AB")
            {
                reference = "A";
                companion = "B";
            }
            else if (Regex.IsMatch(suffix, "^[A-Z]{2}$"))
            {
                // Two capitals such as "AC" give reference "A" and companion "C".
                reference = suffix[..1];
                companion = suffix[1..];
            }
            else
            {
                var pair = suffix.Split([',', '-']);
                if (pair.Length != 2) continue;
                reference = pair[0];
                companion = pair[1];
                // A bare number inherits the reference's letters, so "Aa1,2" becomes "Aa1" and
                // "Aa2".
                if (Regex.IsMatch(reference, "^[A-Z][a-z][1-9]\\d*$") && Regex.IsMatch(companion, "^[1-9]\\d*$")) companion = Regex.Replace(reference, "\\d+$", "") + companion;
            }
            // Labels must look like "A", "Aa" or "Aa12"; a pair naming the same component twice is
            // dropped.
            if (!Regex.IsMatch(reference, "^[A-Z](?:[a-z](?:[1-9]\\d*)?)?$") || !Regex.IsMatch(companion, "^[A-Z](?:[a-z](?:[1-9]\\d*)?)?$") || reference == companion) continue;
            // Scale factors relative to code "a"; any other code gives 0, and the next check
            // rejects the line.
            var unit = S(114, 1) switch { "a" => 1.0, "m" => 0.001, "M" => 60.0, "u" => 0.000001, _ => 0.0 };
            // The fields at columns 80 and 162 are validated here but never stored.
            if (unit == 0 || N(105, 9) is not > 0 || N(187, 8) is not (>= 0 and < 1) || N(125, 8) is not (>= 0 and <= 180) || N(143, 8) is not { } node || N(205, 8) is not { } peri || N(80, 12) is not > 0 || N(162, 12) is not { }) continue;
            orbits.Add(new(S(19, 10), reference, companion, N(105, 9)!.Value * unit, N(187, 8)!.Value, N(125, 8)!.Value, node, peri, (int)N(233, 1)!.Value, S(237, 8)));

            string S(int start, int length) => line.Substring(start, length).Trim();
            // Blank, non-numeric, NaN and infinite fields all become null.
            double? N(int start, int length) => double.TryParse(S(start, length), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value : null;
        }
        // The count covers recognized lines, not accepted orbits, so a file whose every line is
        // rejected still loads with no orbits.
        if (records == 0) throw new InvalidDataException("ORB6 catalog contains no recognizable records.");
        // A pair occasionally appears in multiple ORB6 solution subrecords. Such
        // ambiguous pairs are dropped so that only unique solutions remain.
        var unique = orbits.GroupBy(o => (o.Wds, o.Reference, o.Companion)).Where(g => g.Count() == 1).Select(g => g.Single()).ToArray();
        Console.WriteLine($"OhMyStars: ORB6 loaded {unique.Length} unique supported visual orbits from {records} records.");
        return new(unique);
    }

    public Curve[] Curves(MultipleStarCatalog.System system, IReadOnlyDictionary<string, MultipleStarCatalog.Offset> layout)
    {
        if (!_byWds.TryGetValue(system.Primary["wds_id"], out var orbits)) return [];
        HashSet<string> labels = system.Members.Select(s => s.Label).ToHashSet(StringComparer.Ordinal);
        return orbits.Where(o => labels.Contains(o.Reference) && labels.Contains(o.Companion) && layout.ContainsKey(o.Reference) && system.Measures.Any(m => m.Reference == o.Reference && m.Companion == o.Companion)).Select(o => new Curve(o.Companion, Sample(o, layout[o.Reference]))).ToArray();
    }

    public static bool TouchesCurve(MultipleStarCatalog.Offset center, double radius, IReadOnlyList<MultipleStarCatalog.Offset> points, double lineThickness = 1.0)
    {
        // The thickness widens the reach on both sides, so radius 3 with thickness 1 gives 3.5.
        var limit = radius + lineThickness / 2.0;
        for (var i = 1; i < points.Count; i++)
        {
            var a = points[i - 1];
            var b = points[i];
            var e = b.East - a.East;
            var n = b.North - a.North;
            var length = e * e + n * n;
            // t projects the centre onto the segment and is clamped to its ends; a zero-length
            // segment uses point a. With fewer than two points the loop never runs and the method
            // returns false.
            var t = length <= 0 ? 0 : Math.Clamp(((center.East - a.East) * e + (center.North - a.North) * n) / length, 0, 1);
            var dx = center.East - (a.East + t * e);
            var dy = center.North - (a.North + t * n);
            // Squared distances avoid a square root.
            if (dx * dx + dy * dy <= limit * limit) return true;
        }
        return false;
    }

    public static MultipleStarCatalog.Offset[] Sample(Orbit orbit, MultipleStarCatalog.Offset origin)
    {
        var radiansPerDegree = Math.PI / 180.0;
        var node = orbit.Node * radiansPerDegree;
        var peri = orbit.Periastron * radiansPerDegree;
        var co = Math.Cos(orbit.Inclination * radiansPerDegree);
        // Thiele–Innes style coefficients; a21 and a22 feed East, a11 and a12 feed North.
        var a11 = Math.Cos(node) * Math.Cos(peri) - Math.Sin(node) * Math.Sin(peri) * co;
        var a12 = -Math.Cos(node) * Math.Sin(peri) - Math.Sin(node) * Math.Cos(peri) * co;
        var a21 = Math.Sin(node) * Math.Cos(peri) + Math.Cos(node) * Math.Sin(peri) * co;
        var a22 = -Math.Sin(node) * Math.Sin(peri) + Math.Cos(node) * Math.Cos(peri) * co;
        // 128 steps of 2π/128; i = 0 and i = 128 give the same point, which closes the curve.
        var result = new MultipleStarCatalog.Offset[129];
        for (var i = 0; i < result.Length; i++)
        {
            var eccentric = 2 * Math.PI * i / (result.Length - 1);
            // Orbital-plane position from the eccentric anomaly, measured from the focus; with e =
            // 0 this is a circle of radius Axis.
            var x = orbit.Axis * (Math.Cos(eccentric) - orbit.Eccentricity);
            var y = orbit.Axis * Math.Sqrt(1 - orbit.Eccentricity * orbit.Eccentricity) * Math.Sin(eccentric);
            result[i] = new(origin.East + a21 * x + a22 * y, origin.North + a11 * x + a12 * y);
        }
        return result;
    }

    /// <summary>
    /// Axis already includes the unit scale from Load.
    /// </summary>
    internal sealed record Orbit(string Wds, string Reference, string Companion, double Axis, double Eccentricity, double Inclination, double Node, double Periastron, int Grade, string Citation);
    internal sealed record Curve(string Companion, MultipleStarCatalog.Offset[] Points);
}
