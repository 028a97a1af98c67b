/*
 * Finds which projected polygon outline lies under a mouse point given in normalized device
 * coordinates. Outlines arrive as homogeneous clip-space vertices. Contains clips them against w ≥
 * 1e-8 and the four x/y side planes, divides into NDC, and tests the point with even-odd crossings
 * plus an edge tolerance, while also summing the shoelace area. Pick runs Contains over every
 * target, reusing two caller-supplied scratch lists that each call clears and overwrites.
 * ClipSegment applies the same planes to one segment as a parametric range.
 */
namespace OhMyStars;

using System;
using System.Collections.Generic;

/// <summary>
/// Host-independent boundary geometry: Sutherland-Hodgman clipping plus even-odd crossing test in NDC.
/// </summary>
internal static class DeepSkyOutlineGeometry
{
    /// <summary>
    /// Host-independent 2D point in normalized device coordinates.
    /// </summary>
    internal readonly record struct Point(double X, double Y);

    /// <summary>Clip polygon vertex; W preserves the original homogeneous depth/perspective sign before NDC division.</summary>
    internal readonly record struct ClipPoint(double X, double Y, double W)
    {
        public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(W);
        public Point Ndc => new(X / W, Y / W);

        public static ClipPoint Lerp(ClipPoint a, ClipPoint b, double t)
            => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.W + (b.W - a.W) * t);
    }

    /// <summary>
    /// Signed plane distance, where nonnegative means inside. Plane 0 keeps w at least 1e-8, so the
    /// later X/W division never divides by zero or flips sign.
    /// </summary>
    private static double Distance(ClipPoint point, int plane) => plane switch
    {
        0 => point.W - 1e-8, 1 => point.X + point.W, 2 => point.W - point.X, 3 => point.Y + point.W, 4 => point.W - point.Y,
        _ => throw new ArgumentOutOfRangeException(nameof(plane))
    };

    /// <summary>Clips both endpoints to w >= epsilon and -w <= x/y <= w; false means fully outside.</summary>
    public static bool ClipSegment(ClipPoint a, ClipPoint b, out double start, out double end)
    {
        start = 0;
        end = 1;
        if (!a.IsFinite || !b.IsFinite) return false;
        // Planes: w >= epsilon, -w <= x/y <= w.
        for (int plane = 0; plane < 5; plane++)
        {
            double f = Distance(a, plane), g = Distance(b, plane);
            if (f < 0 && g < 0) return false;
            // Both endpoints are inside this plane, so it adds no constraint.
            if (f < 0 == g < 0) continue;
            // t is where the distance reaches zero along a→b; for example, f = -1 and g = 3 give t
            // = 0.25. An outside start raises start, and an outside end lowers end.
            double t = f / (f - g);
            if (f < 0) start = Math.Max(start, t); else end = Math.Min(end, t);
            if (start > end) return false;
        }
        return true;
    }

    /// <summary>Sutherland-Hodgman clipping to w/x/y, then an NDC even-odd crossing test with boundary tolerance; area is the clipped polygon's NDC area.</summary>
    public static bool Contains(ReadOnlySpan<ClipPoint> vertices, Point mouse, List<ClipPoint> workA, List<ClipPoint> workB, out double area)
    {
        area = 0;
        if (!double.IsFinite(mouse.X) || !double.IsFinite(mouse.Y) || mouse.X is < -1 or > 1 || mouse.Y is < -1 or > 1) return false;
        workA.Clear();
        foreach (var vertex in vertices)
        {
            if (!vertex.IsFinite) return false;
            workA.Add(vertex);
        }
        // The two lists swap roles after each plane, so after five passes the result sits in
        // whichever list input refers to.
        var input = workA;
        var output = workB;
        for (int plane = 0; plane < 5; plane++)
        {
            // Fewer than three vertices cannot enclose area.
            if (input.Count < 3) return false;
            output.Clear();
            var previous = input[^1];
            var previousDistance = Distance(previous, plane);
            foreach (var current in input)
            {
                var currentDistance = Distance(current, plane);
                // An edge crossing the plane emits its intersection first, and an inside current
                // vertex follows, which keeps the vertex order.
                if (previousDistance < 0 != currentDistance < 0)
                    output.Add(ClipPoint.Lerp(previous, current, previousDistance / (previousDistance - currentDistance)));
                if (currentDistance >= 0) output.Add(current);
                previous = current;
                previousDistance = currentDistance;
            }
            (input, output) = (output, input);
        }
        if (input.Count < 3) return false;
        bool winding = false, boundary = false;
        var p = input[^1].Ndc;
        foreach (var clipped in input)
        {
            var q = clipped.Ndc;
            area += p.X * q.Y - q.X * p.Y;
            var cross = (mouse.X - p.X) * (q.Y - p.Y) - (mouse.Y - p.Y) * (q.X - p.X);
            // Near-zero cross means the point is collinear with the edge, and the box check keeps
            // it within the segment, so points on an edge count as inside.
            if (Math.Abs(cross) <= 1e-10 && mouse.X >= Math.Min(p.X, q.X) - 1e-10 && mouse.X <= Math.Max(p.X, q.X) + 1e-10 && mouse.Y >= Math.Min(p.Y, q.Y) - 1e-10 && mouse.Y <= Math.Max(p.Y, q.Y) + 1e-10) boundary = true;
            // Rightward ray test. The strict Y comparisons count each vertex on only one edge and
            // skip horizontal edges, which also avoids dividing by zero.
            if (p.Y > mouse.Y != q.Y > mouse.Y && mouse.X < (q.X - p.X) * (mouse.Y - p.Y) / (q.Y - p.Y) + p.X) winding = !winding;
            p = q;
        }
        area = Math.Abs(area) * .5;
        // Slivers with area at most 1e-12 never count as hits.
        return area > 1e-12 && (winding || boundary);
    }

    internal readonly record struct Target(long Id, ClipPoint[] Vertices);

    /// <summary>A held ring id wins; otherwise smallest containing area wins, then lowest id.</summary>
    public static long? Pick(long? ringId, IReadOnlyList<Target> targets, Point mouse, List<ClipPoint> workA, List<ClipPoint> workB)
    {
        // A held ring id is returned without any containment test.
        if (ringId is not null) return ringId;
        long? best = null;
        double bestArea = double.PositiveInfinity;
        for (int i = 0; i < targets.Count; i++)
        {
            var target = targets[i];
            // Equal areas go to the lower id; for example, areas 0.5 and 0.5 with ids 7 and 3 pick
            // 3.
            if (Contains(target.Vertices, mouse, workA, workB, out var area) && (area < bestArea || area == bestArea && (best is null || target.Id < best.Value)))
            {
                best = target.Id;
                bestArea = area;
            }
        }
        return best;
    }
}
