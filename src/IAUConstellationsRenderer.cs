/*
 * Loads constellation lines from a text file with RA, Dec and constellation name per point, and
 * draws them as overlay lines on a sphere of the given radius around a center. Init clears and
 * refills the shared static segment list, so repeated calls do not duplicate lines, and Draw draws
 * nothing until Init has loaded segments.
 */
using System.Numerics;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace OhMyStars;

internal static class IAUConstellationsRenderer
{
    private readonly struct Segment
    {
        public readonly double3 A;
        public readonly double3 B;

        public Segment(double3 a, double3 b)
        {
            A = a;
            B = b;
        }
    }

    private static readonly List<Segment> segments = new();

    public static void Init()
    {
        segments.Clear();
        var path = ModPaths.Combine(
            "lines_in_20.txt"
        );
        LoadConstellationLines(path);
    }

    public static void Draw(ImDrawListPtr draw_list, Camera camera, double3 center,
        double radius)
    {
        var color = StellariumRenderer.ToLineColor(StellariumRenderer.iauLineColor, StellariumRenderer.iauLineOpacity);

        foreach (var seg in segments)
        {
            var A = center + StellariumRenderer.ApplyAlignment(seg.A) * radius;
            var B = center + StellariumRenderer.ApplyAlignment(seg.B) * radius;

            var mid = (A + B) * 0.5;
            
            // A segment is skipped unless both endpoints and its midpoint pass the visibility
            // test.
            if (!StellariumRenderer.IsVisibleFromCamera(A) || !StellariumRenderer.IsVisibleFromCamera(mid) || !StellariumRenderer.IsVisibleFromCamera(B)) continue;
                
            
            // Endpoints are projected to overlay screen coordinates and joined with a line of
            // thickness 2.
            draw_list.AddLine(StellariumRenderer.EgoToOverlayScreen(camera, A), StellariumRenderer.EgoToOverlayScreen(camera, B), color, 2);
        }
    }

    private static void LoadConstellationLines(string path)
    {
        // A missing file leaves the segment list empty.
        if (!File.Exists(path))
            return;

        string? currentCon = null;
        double3 prev = default;
        bool hasPrev = false;

        foreach (var lineText in File.ReadLines(path))
        {
            var line = lineText.Trim();
            if (line.Length == 0)
                continue;

            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                continue;

            var raDeg = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
            var decDeg = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            var con = parts[2];

            // RA is read in degrees and converted to hours (360° / 24 h = 15).
            var dir = StarDirectionConverter.RaDecToDirection(raDeg / 15.0, decDeg);

            // Consecutive points of the same constellation join into a chain, and a new name
            // starts a new chain. For example, "0 0 Ori", "5 5 Ori", "9 9 Tau" yields one Ori
            // segment.
            if (hasPrev && con == currentCon)
            {
                segments.Add(new Segment(prev, dir));
            }

            prev = dir;
            currentCon = con;
            hasPrev = true;
        }
    }
}
