using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;

namespace OhMyStars;

/// <summary>
/// Shared sky overlay helpers: the alignment rotation of catalogue directions, line colours, the
/// projection onto the overlay and the occlusion test against the body the vehicle orbits.
/// </summary>
internal static unsafe class StellariumRenderer
{
    /// <summary>
    /// Sky points are placed on a sphere of this radius (metres) around the camera, far beyond any
    /// body the camera can be near, so the occlusion test treats them as infinitely far.
    /// </summary>
    internal const double SkyRadius = 1.0e13;

    public static float alignmentRotationXDegrees;
    public static float alignmentRotationYDegrees;
    public static float alignmentRotationZDegrees;

    public static float3 iauLineColor = new(0.45f, 0.6f, 0.9f);
    public static float iauLineOpacity = 0.5f;

    /// <summary>
    /// Screen origin used instead of the main viewport's while an overlay is drawn into another
    /// viewport, such as the telescope's.
    /// </summary>
    public static float2? OverlayOffsetOverride;

    // The camera of the overlay drawn last, so picks between frames test the view their targets
    // came from; the main camera before any overlay.
    private static Camera? _overlayCamera;

    /// <summary>
    /// Rotates a direction about X, then Y, then Z by the alignment angles; with all three at 0
    /// the direction is returned unchanged.
    /// </summary>
    public static double3 ApplyAlignment(double3 direction)
    {
        if (alignmentRotationXDegrees == 0 && alignmentRotationYDegrees == 0 && alignmentRotationZDegrees == 0)
            return direction;
        var (sx, cx) = Math.SinCos(alignmentRotationXDegrees * Math.PI / 180);
        var (sy, cy) = Math.SinCos(alignmentRotationYDegrees * Math.PI / 180);
        var (sz, cz) = Math.SinCos(alignmentRotationZDegrees * Math.PI / 180);
        var v = new double3(direction.X, direction.Y * cx - direction.Z * sx, direction.Y * sx + direction.Z * cx);
        v = new double3(v.X * cy + v.Z * sy, v.Y, -v.X * sy + v.Z * cy);
        return new double3(v.X * cz - v.Y * sz, v.X * sz + v.Y * cz, v.Z);
    }

    /// <summary>
    /// Channels and opacity in 0..1 become bytes, so (1, 0.5, 0) at 0.8 gives (255, 128, 0, 204).
    /// </summary>
    public static ImColor8 ToLineColor(float3 color, float opacity) => new(
        ToByte(color.X), ToByte(color.Y), ToByte(color.Z), ToByte(opacity));

    private static byte ToByte(float value) => (byte)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    public static float2 EgoToOverlayScreen(Camera camera, double3 ego)
    {
        var screen = camera.EgoToScreen(ego);
        if (OverlayOffsetOverride is { } offset) return screen + offset;
        var viewport = ImGui.GetMainViewport();
        return viewport == ImGuiViewport.NullPtr ? screen : screen + viewport->Pos;
    }

    /// <summary>
    /// False for a point behind the camera, and when the body the controlled vehicle orbits lies
    /// between the camera and the point: the segment from the camera (the EGO origin) to the point
    /// passes inside the body's sphere.
    /// </summary>
    public static bool IsVisibleFromCamera(double3 ego, Camera? view = null)
    {
        if ((view ?? _overlayCamera ?? Program.MainCamera) is not { } camera) return true;
        if (double3.Dot(ego, camera.GetForwardEcl()) <= 0) return false;
        if (Program.ControlledVehicle?.Parent is not { } body) return true;
        var center = camera.EclToEgo(body.GetPositionEcl());
        // The closest point of the segment to the body's centre, clamped to the segment. The point
        // is in front of the camera here, so it is not the origin.
        var t = Math.Clamp(double3.Dot(center, ego) / double3.Dot(ego, ego), 0, 1);
        var closest = ego * t - center;
        return double3.Dot(closest, closest) >= body.MeanRadius * body.MeanRadius;
    }

    /// <summary>
    /// Draws the whole sky overlay for one view: boundary lines, deep sky rings and outlines,
    /// multiple-star rings, then the labels they queued, laid out inside origin..origin+size.
    /// </summary>
    public static void DrawOverlaySet(ImDrawListPtr drawList, Camera camera, float2 origin, float2 size)
    {
        SkyLabelRenderer.Begin(origin, size);
        var center = new double3(0, 0, 0);
        _overlayCamera = camera;
        IAUConstellationsRenderer.Draw(drawList, camera, center, SkyRadius);
        DeepSkyView.DrawOverlay(drawList, camera, center, SkyRadius);
        MultipleStarView.DrawOverlay(drawList, camera, center, SkyRadius);
        SkyLabelRenderer.Draw(drawList);
    }
}
