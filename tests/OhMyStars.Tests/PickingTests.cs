using System.Reflection;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using Xunit;

namespace OhMyStars.Tests;

public class PickingTests
{
    private const double SkyRadius = 1.0e13;

    /// <summary>Where the main view shows RA/Dec, in display pixels (the viewport origin added).</summary>
    private static unsafe float2 Screen(double raHours, double decDegrees) =>
        Program.MainCamera.EgoToScreen(GalacticPlane.RaDecToEcliptic(raHours, decDegrees) * SkyRadius) + ImGui.GetMainViewport()->Pos;

    private static void ClickSky(ModHarness harness, float2 at)
    {
        ImGuiHost.ClickMouse(at);
        harness.Frames(2);
    }

    private static List<DrawCommand> Lines => ImGuiHost.DrawCommandsOf("background").Where(c => c.Kind == "line").ToList();

    private static bool OnScreen(float2 p) => p.X is >= 0 and <= 1920 && p.Y is >= 0 and <= 1080;

    // A click in the sky selects by the display shown; empty sky and the picker off change nothing.
    [Fact]
    public void ClickInTheSkySelectsTheStarPrimaryOrObjectOfTheDisplayShown()
    {
        using var harness = new ModHarness(ModHarness.LookingAt(5.588, -5.39, telescope: true));
        // The main viewport starts away from the display corner: picks must use the same frame as the overlay.
        ImGuiHost.SetDisplay(new float2(200, 100), new float2(1920, 1080));
        harness.Do(ImGuiHost.Click("Stars"));
        harness.Check("Sky picker", true);

        ClickSky(harness, Screen(5.242297, -8.201639) + new float2(4, -3));
        Assert.Equal(24436, OhMyStarsWindow.SelectedOmsId); // Rigel
        ClickSky(harness, Screen(5.919531, 7.407056));
        Assert.Equal(27989, OhMyStarsWindow.SelectedOmsId);
        Assert.Contains("Betelgeuse", ModHarness.Transcript);
        Assert.Contains("Hipparcos: 27989", ModHarness.Transcript);
        ClickSky(harness, new float2(1900, 1000));
        Assert.Equal(27989, OhMyStarsWindow.SelectedOmsId);
        harness.Check("Sky picker", false);
        ClickSky(harness, Screen(5.242297, -8.201639));
        Assert.Equal(27989, OhMyStarsWindow.SelectedOmsId);

        harness.Check("Sky picker", true);
        harness.Do(ImGuiHost.Click("Multi"));
        harness.Check("Highlight multi star systems", true);
        // The telescope viewport is drawn too: the main view's click still picks from the main view.
        harness.Check("Telescope Main Power", true);
        harness.Check("Crosshair", false); // else the telescope's centre is picked every frame
        harness.Frames(200);
        Assert.NotNull(ViewportRegistry.SecondaryOwner);
        harness.Scene.Camera.LookAt(GalacticPlane.RaDecToEcliptic(7.576631, 31.888278), new double3(0, 0, 1));
        harness.Frames();
        ClickSky(harness, Screen(7.576631, 31.888278) + new float2(3, 3));
        Assert.Equal(36850, OhMyStarsWindow.SelectedOmsId);
        Assert.Contains("Castor", ModHarness.Transcript);

        harness.Do(ImGuiHost.Click("Deep Sky"));
        harness.Check("Show deep sky objects", true);
        if (ImGuiHost.Transcript.Any(line => line.Trim() == "[>] DeepSkyVisibilityOptions"))
            harness.Do(ImGuiHost.Click("DeepSkyVisibilityOptions"));
        harness.Check("Star cluster + nebula", true);
        harness.Scene.Camera.LookAt(GalacticPlane.RaDecToEcliptic(5.588, -5.39), new double3(0, 0, 1));
        harness.Frames();
        ClickSky(harness, Screen(5.587722, -4.844333)); // NGC 1977, 0.55 deg north of M42
        Assert.Contains("[Combo] DeepSkyObjects: NGC1977", ModHarness.Transcript);
        ClickSky(harness, Screen(5.587911, -5.389667));
        Assert.Contains("[Combo] DeepSkyObjects: NGC1976 / M042", ModHarness.Transcript);
        Assert.Equal(36850, OhMyStarsWindow.SelectedOmsId);
    }

    // The boundary lines are drawn in view and none when every point is behind the camera.
    [Fact]
    public void BoundaryLinesAreDrawnForAConstellationInViewAndNoneLookingAway()
    {
        using (new ModHarness(ModHarness.LookingAt(5.588, -5.39)))
        {
            var inside = Lines.Count(line => line.Points.All(OnScreen));
            Assert.True(inside >= 28, $"{inside} Orion boundary lines on screen");
        }
        using (new ModHarness(ModHarness.LookingAt(17, -30)))
            Assert.Empty(Lines);
    }

    // The controlled vehicle in the camera's space.
    [Fact]
    public void TryVehicleToEgoGivesTheVehicleRelativeToTheCamera()
    {
        using var harness = new ModHarness();
        var scene = harness.Scene;
        ((Planet)scene.Planet).Cci2Cce = double3x3.RotationZ(Math.PI / 2);
        harness.Frames();
        // The main camera follows the vehicle: it sits at the origin of camera space.
        Assert.True(EgoTransform.TryVehicleToEgo(scene.Vehicle, scene.Camera, scene.Planet, out var ego));
        Assert.True(ego.Length() < 1e-3, $"{ego}");
        // A camera at the planet's centre sees the vehicle at its CCI position turned into ecliptic axes.
        var atPlanet = new Camera(new int2(1920, 1080)) { PositionEcl = scene.Planet.GetPositionEcl() };
        scene.Vehicle.PositionCci = new double3(7e6, 0, 0);
        Assert.True(EgoTransform.TryVehicleToEgo(scene.Vehicle, atPlanet, scene.Planet, out ego));
        Assert.Equal(0, ego.X, 1e-3);
        Assert.Equal(7e6, ego.Y, 1e-3);
        Assert.Equal(0, ego.Z, 1e-3);
    }

    [Theory]
    [InlineData("vehicle")]
    [InlineData("camera")]
    [InlineData("parent")]
    public void TryVehicleToEgoIsFalseAtTheOriginForAMissingArgument(string missing)
    {
        var planet = new Planet("P", new double3(1e11, 0, 0), 6e6);
        var vehicle = new Vehicle("V", planet, new double3(7e6, 0, 0));
        var camera = new Camera(new int2(1920, 1080));
        Assert.False(EgoTransform.TryVehicleToEgo(missing == "vehicle" ? null! : vehicle, missing == "camera" ? null! : camera,
            missing == "parent" ? null! : planet, out var ego));
        Assert.Equal(new double3(0, 0, 0), ego);
    }

    [Theory]
    [InlineData(new[] { 3f, 0f, 5f, 0f }, 10f, 2L)] // the nearer wins over the lower id
    [InlineData(new[] { 3f, 0f, 0f, 3f }, 10f, 1L)] // equal distances: the lower id, whatever the order
    [InlineData(new[] { 20f, 0f, 0f, 10f }, 10f, 1L)] // the radius itself is inside
    [InlineData(new[] { 20f, 0f, 0f, 11f }, 10f, null)] // nothing within the radius
    public void PickNearestTakesTheNearestWithinTheRadiusAndTiesGoToTheLowerId(float[] offsets, float radius, long? expected)
    {
        MultipleStarCatalog.Target[] targets =
            [new(2, 100 + offsets[0], 50 + offsets[1]), new(1, 100 + offsets[2], 50 + offsets[3])];
        Assert.Equal(expected, MultipleStarCatalog.PickNearest(targets, 100, 50, radius));
    }

    [Fact]
    public void StarPickingSkipsStarsFainterThanTheLimit()
    {
        // YY Gem (mag 9.83) in a 0.05 deg view: Castor A and B are about 400 px away.
        using var harness = new ModHarness(ModHarness.LookingAt(7.577058, 31.869389, fov: 0.05f));
        var camera = harness.Scene.Camera;
        var centre = new float2(960, 540);
        Assert.False(SkyCulturesRenderer.TryPickStarFaster(camera, camera.GetForwardEcl(), 6.5, centre, 10, null, out _, _ => true));
        Assert.True(SkyCulturesRenderer.TryPickStarFaster(camera, camera.GetForwardEcl(), 10, centre, 10, null, out var star, _ => true));
        Assert.Equal(3685003, star);
    }

    [Fact]
    public void BoundaryFileReadsDegreesSkipsShortLinesAndBreaksAtEachConstellation()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, ["15 0 ORI", "30 0 ORI extra", "short 1", "", "45 0 AND", "45 10 AND"]);
        try
        {
            using var harness = new ModHarness(ModHarness.LookingAt(2, 0));
            var type = typeof(IAUConstellationsRenderer);
            ((System.Collections.IList)type.GetField("segments", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
            type.GetMethod("LoadConstellationLines", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [path]);
            harness.Frames();
            var lines = Lines;
            Assert.Equal(2, lines.Count);
            // RA 15 deg is 1 h: the first segment runs from (1 h, 0) to (2 h, 0).
            Assert.True(VectorMath.Length(lines[0].Points[0] - Screen(1, 0)) < 0.5f, $"{lines[0]}");
            Assert.True(VectorMath.Length(lines[1].Points[1] - Screen(3, 10)) < 0.5f, $"{lines[1]}");
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void EachStartLoadsTheBoundaryFileOnceAndTheOrbitedBodyHidesLinesBehindIt()
    {
        // From RA 3 h, Dec 20 every point of both shipped constellations is in front: 28 + 37 segments.
        using (new ModHarness(ModHarness.LookingAt(3, 20))) { }
        using (var harness = new ModHarness(ModHarness.LookingAt(3, 20)))
        {
            Assert.Equal(65, Lines.Count);
            // The vehicle moved to the far side of its planet: the planet fills the view.
            harness.Scene.Vehicle.PositionCci = -harness.Scene.Vehicle.PositionCci;
            harness.Frames();
            Assert.Empty(Lines);
        }
    }

    [Fact]
    public void LabelLayoutPlacesInPlaceThenBelowThenAboveAndRecordsNothingWhenNoPlaceFits()
    {
        var layout = new ScreenLabelLayout();
        layout.Begin(100, 30);
        layout.Reserve(new(0, 0, 40, 10));
        // Touching the reserved box along its edge is not an overlap.
        Assert.True(layout.TryPlace(new(40, 0, 20, 10), out var placed));
        Assert.Equal(new ScreenLabelLayout.Box(40, 0, 20, 10), placed);
        // Taken in place: one height below.
        Assert.True(layout.TryPlace(new(40, 0, 20, 10), out placed));
        Assert.Equal(new ScreenLabelLayout.Box(40, 10, 20, 10), placed);
        // On the bottom row, below lies outside the area: one height above.
        Assert.True(layout.TryPlace(new(70, 20, 20, 10), out _));
        Assert.True(layout.TryPlace(new(70, 20, 20, 10), out placed));
        Assert.Equal(new ScreenLabelLayout.Box(70, 10, 20, 10), placed);
        // Wider than the area: no candidate fits, and the failed try takes no space.
        Assert.False(layout.TryPlace(new(0, 0, 101, 10), out placed));
        Assert.Equal(default, placed);
        Assert.True(layout.TryPlace(new(60, 0, 40, 10), out placed));
        Assert.Equal(new ScreenLabelLayout.Box(60, 0, 40, 10), placed);
        // Begin forgets the reserved and placed boxes.
        layout.Begin(100, 30);
        Assert.True(layout.TryPlace(new(0, 0, 40, 10), out placed));
        Assert.Equal(new ScreenLabelLayout.Box(0, 0, 40, 10), placed);
    }
}
