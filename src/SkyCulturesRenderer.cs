using Brutal.Numerics;
using KSA;

namespace OhMyStars;

/// <summary>
/// Star lookups against the game's star bodies and the curated catalogue.
/// </summary>
internal static class SkyCulturesRenderer
{
    /// <summary>
    /// Stars more than this angle from the pick direction are skipped before projection.
    /// </summary>
    private const double PickConeDegrees = 60;

    /// <summary>
    /// True when the game has a star body with this HIP number; ego is its camera-space position.
    /// </summary>
    public static bool TryGetGameBodyEgo(int hip, Camera camera, out double3 ego)
    {
        ego = default;
        foreach (var body in Universe.Stars)
        {
            if (body.Hip != hip) continue;
            ego = camera.EclToEgo(body.GetPositionEcl());
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the curated-catalogue star nearest to a screen point (local to the viewport that the
    /// camera draws) within radius pixels, no fainter than maxMagnitude and accepted by filter.
    /// Equal distances go to the lower id. Stars outside a cone around direction are never
    /// projected, which keeps the search fast.
    /// </summary>
    public static bool TryPickStarFaster(Camera camera, double3 direction, double maxMagnitude, float2 point,
        float radius, IGameViewport? viewport, out int star, Func<MultipleStarCatalog.Star, bool> filter)
    {
        star = 0;
        MultipleStarCatalog catalog;
        try { catalog = OmsCatalog.Value; }
        catch (Exception ex)
        {
            Console.WriteLine($"OhMyStars: star picking has no catalog: {ex.Message}");
            return false;
        }
        var minDot = Math.Cos(PickConeDegrees * Math.PI / 180);
        var observer = GameStarSpace.GetObserverPc(camera);
        var targets = new List<MultipleStarCatalog.Target>();
        foreach (var candidate in catalog.Stars.Values)
        {
            if (candidate.Number("mag") is not { } magnitude || magnitude > maxMagnitude
                || candidate.Number("ra") is not { } ra || candidate.Number("dec") is not { } dec || !filter(candidate))
                continue;
            var distance = candidate.Number("dist");
            var shifted = GameStarSpace.Shift(StarDirectionConverter.RaDecToDirection(ra, dec),
                distance is > 0 ? (float)(1 / distance.Value) : 0f, observer, out var hidden);
            var aligned = StellariumRenderer.ApplyAlignment(shifted);
            if (hidden || double3.Dot(aligned, direction) < minDot) continue;
            var ego = aligned * StellariumRenderer.SkyRadius;
            if (!camera.IsPointWithinFov(ego) || !StellariumRenderer.IsVisibleFromCamera(ego, camera)) continue;
            var screen = camera.EgoToScreen(ego);
            targets.Add(new MultipleStarCatalog.Target(candidate.Id, screen.X, screen.Y));
        }
        if (MultipleStarCatalog.PickNearest(targets, point.X, point.Y, radius) is not { } id) return false;
        star = checked((int)id);
        return true;
    }
}
