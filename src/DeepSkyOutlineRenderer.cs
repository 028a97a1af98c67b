/*
 * Loads nebula outline contours on a background task and draws them each frame as clipped
 * screen-space lines. The task is started and polled by DrawStatus and Draw, and it caches each
 * contour's direction vectors and bounding sphere. Aligned directions are recomputed only when the
 * alignment angles change, and the eligible list is rebuilt only when the set of enabled catalogs
 * changes. When collectTargets is set, Draw also records clip-space polygons and the camera and
 * sphere used, which Pick later hit-tests against the mouse; ClearTargets drops them.
 */
using Brutal.Dev.StrictAccessControl.Attributes;
using Brutal.Numerics;
using Brutal.ImGuiApi;
using KSA;
#pragma warning disable BD0002

namespace OhMyStars;

[AllowedAccessToInaccessibleMembers(typeof(ImColor8))]
static class DeepSkyOutlineRenderer
{
    /// <summary>
    /// Background load task; Load polls it without blocking, and Retry in DrawStatus resets it to
    /// null so a new task can start.
    /// </summary>
    static Task<Loaded>? _loading;
    static Loaded? _loaded;
    static string? _error;
    /// <summary>
    /// Contours whose entry belongs to at least one enabled catalog; this list is valid only for
    /// the mask in _catalogMask.
    /// </summary>
    static readonly List<CachedContour> Eligible = new();
    static readonly List<DeepSkyOutlineGeometry.Target> Targets = new();
    /// <summary>
    /// Scratch lists handed to the geometry pick routine and reused across picks.
    /// </summary>
    static readonly List<DeepSkyOutlineGeometry.ClipPoint> WorkA = new();
    static readonly List<DeepSkyOutlineGeometry.ClipPoint> WorkB = new();
    /// <summary>
    /// Alignment angles last applied to the Aligned arrays; null forces a recompute on the first
    /// Draw.
    /// </summary>
    static (float X, float Y, float Z)? _alignment;
    static float2 _viewportOrigin;
    static int2 _framebuffer;
    /// <summary>
    /// Starts at -1, which no mask with fewer than 32 enabled kinds can equal, so the first Draw
    /// rebuilds Eligible.
    /// </summary>
    static int _catalogMask = -1;
    /// <summary>
    /// Camera and sphere from the last collecting Draw; a null camera makes Pick return null.
    /// </summary>
    static Camera? _pickCamera;
    static double3 _pickCenter;
    static double _pickRadius;

    static void Load(DeepSkyCatalog catalog)
    {
        // Once loaded or failed, Load does nothing more until Retry clears _error and _loading.
        if (_loaded is not null || _error is not null) return;
        // ??= starts the task only once; later calls keep polling the same task.
        _loading ??= Task.Run(() =>
        {
            var source = DeepSkyOutlines.Load(ModPaths.Combine("catalogs", "OpenNGC", "outlines", "outlines_stellarium.dat"), catalog);
            var contours = source.Contours.Select(contour => new CachedContour(contour)).ToArray();
            foreach (var cached in contours)
            {
                // The center is the unnormalized mean of the unit directions. For (1,0,0) and
                // (0,1,0) it is (0.5,0.5,0), which gives a bounds radius of about 0.7071.
                foreach (var direction in cached.Directions) cached.Center += direction;
                cached.Center /= cached.Directions.Length;
                foreach (var direction in cached.Directions) cached.BoundsRadius = Math.Max(cached.BoundsRadius, VectorMath.Length(direction - cached.Center));
                // A small pad keeps vertices lying exactly on the bound inside the sphere despite
                // rounding.
                cached.BoundsRadius += 1e-06;
            }
            var warning = source.UnmatchedNames.Length == 0 ? null :
                $"OpenNGC outlines: {source.UnmatchedNames.Length} named regions have no unique drawable catalog match and are omitted: {string.Join(", ", source.UnmatchedNames)}.";
            Console.WriteLine($"OhMyStars: loaded {contours.Length} matched OpenNGC contours from {source.SourceContourCount} source contours.");
            if (warning is not null) Console.WriteLine("OhMyStars: " + warning);
            return new Loaded(contours);
        });
        // While the task is still running, this frame draws nothing, and later calls check it
        // again.
        if (!_loading.IsCompleted) return;
        if (_loading.IsFaulted)
        {
            // GetBaseException unwraps the AggregateException so that only the inner message is
            // shown.
            _error = _loading.Exception!.GetBaseException().Message;
            Console.WriteLine($"OhMyStars: could not load nebula outlines: {_loading.Exception}");
        }
        else
        {
            _loaded = _loading.GetAwaiter().GetResult();
            // Pre-sizes Targets so adding one target per contour does not grow the list during
            // drawing.
            Targets.EnsureCapacity(_loaded.Contours.Length);
        }
    }

    public static void DrawStatus(DeepSkyCatalog catalog)
    {
        Load(catalog);
        if (_error is not null)
        {
            ImGui.TextWrapped($"Nebula outline load failed: {_error}");
            // Clearing both fields lets the next Load call start a fresh task.
            if (ImGui.Button("Retry nebula outlines")) { _loading = null; _error = null; }
        }
        else if (_loaded is null)
        {
            ImGui.Text("Loading nebula outlines...");
        }
    }

    public static void ClearTargets()
    {
        Targets.Clear();
        _pickCamera = null;
    }

    public static unsafe void Draw(ImDrawListPtr draw, Camera camera, double3 center, double radius,
        DeepSkyCatalog catalog, DeepSkySettings settings, bool collectTargets, long? selectedId)
    {
        if (!settings.ShowNebulaOutlines) return;
        Load(catalog);
        if (_loaded is null) return;

        var alignment = (StellariumRenderer.alignmentRotationXDegrees,
            StellariumRenderer.alignmentRotationYDegrees, StellariumRenderer.alignmentRotationZDegrees);
        // Tuple equality compares all three angles.
        if (_alignment is null || _alignment.Value != alignment)
        {
            foreach (var contour in _loaded.Contours)
            {
                contour.AlignedCenter = StellariumRenderer.ApplyAlignment(contour.Center);
                for (var p = 0; p < contour.Directions.Length; p++) contour.Aligned[p] = StellariumRenderer.ApplyAlignment(contour.Directions[p]);
            }
            _alignment = alignment;
        }
        var mask = 0;
        // Each enabled kind sets its own bit; for example, enabled kinds 0 and 2 give mask 5.
        foreach (var (kind, enabled) in settings.Catalogs) if (enabled) mask |= 1 << (int)kind;
        if (_catalogMask != mask)
        {
            Eligible.Clear();
            foreach (var contour in _loaded.Contours) foreach (var (kind, enabled) in settings.Catalogs)
                if (enabled && contour.Entry.InCatalog(kind)) { Eligible.Add(contour); break; }
            _catalogMask = mask;
        }

        var viewport = ImGui.GetMainViewport();
        _viewportOrigin = viewport == ImGuiViewport.NullPtr ? new float2(0, 0) : viewport->Pos;
        _framebuffer = camera.FramebufferSize;
        // The camera is kept only when collecting, so Pick ignores targets from non-collecting
        // frames.
        _pickCamera = collectTargets ? camera : null;
        _pickCenter = center;
        _pickRadius = radius;

        foreach (var contour in Eligible)
        {
            // Culls the whole contour by its bounding sphere, scaled to the sky radius, before
            // projecting any vertex.
            if (camera.IsSphereOutsideFov(center + contour.AlignedCenter * radius, contour.BoundsRadius * radius)) continue;
            contour.UpdateColor(settings.Styles[contour.Entry.Type]);
            for (var p = 0; p < contour.Aligned.Length; p++)
            {
                var position = center + contour.Aligned[p] * radius;
                contour.Positions[p] = position;
                var clip = camera.EgoToClipDouble(position);
                // Keeps only X, Y and W of the clip coordinate.
                contour.Clip[p] = new(clip.X, clip.Y, clip.W);
            }
            if (collectTargets) Targets.Add(new(contour.Entry.Id, contour.Clip));
            for (var i = 0; i < contour.Clip.Length; i++)
            {
                // The modulo wraps the last vertex back to the first, which closes the polygon;
                // the repeated closing point was dropped at load.
                var j = (i + 1) % contour.Clip.Length;
                var a = contour.Clip[i];
                var b = contour.Clip[j];
                // t0 and t1 serve as fractions along the edge for both the world positions and the
                // clip points, bounding the part of the edge that survives clipping.
                if (!DeepSkyOutlineGeometry.ClipSegment(a, b, out var t0, out var t1)) continue;
                var edge = contour.Positions[j] - contour.Positions[i];
                var chordStart = contour.Positions[i] + edge * t0;
                var chordEnd = contour.Positions[i] + edge * t1;
                // The chord lies on the line through the two clip endpoints; check its start,
                // middle and end against the visibility disk so an edge seen through its
                // silhouette hole (both endpoints outside, chord plunging behind the body) is
                // rejected instead of being drawn on top of the planet.
                if (!StellariumRenderer.IsVisibleFromCamera(chordStart) || !StellariumRenderer.IsVisibleFromCamera((chordStart + chordEnd) * 0.5) ||
                    !StellariumRenderer.IsVisibleFromCamera(chordEnd)) continue;
                var screenA = ToScreen(DeepSkyOutlineGeometry.ClipPoint.Lerp(a, b, t0).Ndc);
                var screenB = ToScreen(DeepSkyOutlineGeometry.ClipPoint.Lerp(a, b, t1).Ndc);
                // The selected entry is drawn twice as thick.
                draw.AddLine(screenA, screenB, contour.Color, contour.Entry.Id == selectedId ? 2f : 1f);
            }
        }
    }

    /// <summary>
    /// Maps NDC -1..1 onto 0..framebuffer size and offsets by the viewport origin; for example, NDC
    /// X 0 with width 1920 gives 960.
    /// </summary>
    static float2 ToScreen(DeepSkyOutlineGeometry.Point ndc) => _viewportOrigin + new float2(
        (float)((ndc.X + 1) * 0.5 * _framebuffer.X), (float)((ndc.Y + 1) * 0.5 * _framebuffer.Y));

    public static long? Pick(long? ringId, float2 mouse)
    {
        // A ring hit takes precedence over outline picking.
        if (ringId is not null) return ringId;
        if (_pickCamera is null || Targets.Count == 0 || _framebuffer.X <= 0 || _framebuffer.Y <= 0) return null;
        var local = mouse - _viewportOrigin;
        // Inverts ToScreen to get the mouse position in NDC.
        var screen = new DeepSkyOutlineGeometry.Point(2 * local.X / _framebuffer.X - 1, 2 * local.Y / _framebuffer.Y - 1);
        var ray = _pickCamera.ScreenToEgoRay(local);
        var oc = ray.Origin - _pickCenter;
        // Ray–sphere test against the sky sphere: c is the discriminant, assuming a unit ray
        // direction.
        var b = double3.Dot(oc, ray.Direction);
        var c = b * b - double3.Dot(oc, oc) + _pickRadius * _pickRadius;
        // A negative discriminant means the ray misses the sphere.
        if (c < 0) return null;
        // Takes the larger root, the far intersection along the ray.
        var distance = -b + Math.Sqrt(c);
        // Rejects hits behind the ray origin or failing the camera visibility test.
        if (distance <= 0 || !StellariumRenderer.IsVisibleFromCamera(ray.Origin + ray.Direction * distance)) return null;
        return DeepSkyOutlineGeometry.Pick(null, Targets, screen, WorkA, WorkB);
    }

    sealed record Loaded(CachedContour[] Contours);

    sealed class CachedContour
    {
        public readonly DeepSkyCatalog.Entry Entry;
        public readonly double3[] Directions;
        public readonly double3[] Aligned;
        public readonly double3[] Positions;
        public readonly DeepSkyOutlineGeometry.ClipPoint[] Clip;
        public double3 Center, AlignedCenter;
        public double BoundsRadius;
        /// <summary>
        /// NaN never compares equal, so the first UpdateColor always builds Color.
        /// </summary>
        float3 _color = new(float.NaN);
        public ImColor8 Color;

        public CachedContour(DeepSkyOutlines.Contour contour)
        {
            Entry = contour.Entry;
            // Converts each RA/Dec vertex to a direction once, at construction.
            Directions = contour.Points.Select(point => StarDirectionConverter.RaDecToDirection(point.RaHours, point.DecDegrees)).ToArray();
            Aligned = new double3[contour.Points.Length];
            Positions = new double3[contour.Points.Length];
            Clip = new DeepSkyOutlineGeometry.ClipPoint[contour.Points.Length];
        }

        public void UpdateColor(DeepSkySettings.TypeStyle style)
        {
            // Skips the line-color conversion when the style color is unchanged.
            if (_color.X == style.Red && _color.Y == style.Green && _color.Z == style.Blue) return;
            _color = new(style.Red, style.Green, style.Blue);
            Color = StellariumRenderer.ToLineColor(_color, 0.8f);
        }
    }
}
