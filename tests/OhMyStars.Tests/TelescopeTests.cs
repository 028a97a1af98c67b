/*
 * Drives the telescope part through the harness, with the Telescope helper aiming the view and
 * fixing stabilizer, crosshair, zoom and viewport size so each test starts from one known state.
 * The tests then toggle the main power and follow it frame by frame through the aperture door, the
 * claim and release of the shared secondary viewport, the battery drain and the readout text. The
 * checks read back the ImGui transcript or the recorded draw commands, so the exact label strings
 * and the number of frames waited are part of what is tested. The last theory checks the
 * star-direction shift alone, without a harness.
 */
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using Xunit;

namespace OhMyStars.Tests;

public class TelescopeTests
{
    private const string Power = "Telescope Main Power";

    /// <summary>
    /// Trimmed so Contains can match a label exactly, whatever indentation the transcript gives it.
    /// </summary>
    private static string[] Lines => ImGuiHost.Transcript.Select(line => line.Trim()).ToArray();

    // The readout is drawn last in the window, under the telescope controls.
    private static string Readout => string.Join("\n", Lines.SkipWhile(line => !line.StartsWith("[Button] Stabilize")));

    /// <summary>
    /// Non-null whenever any owner holds the secondary viewport, not only the telescope.
    /// </summary>
    private static IGameViewport? Owned => ViewportRegistry.SecondaryOwner is null ? null : ViewportRegistry.Secondary;

    private static List<DrawCommand> Foreground => ImGuiHost.DrawCommandsOf("foreground").ToList();

    /// <summary>
    /// A null charge leaves the harness's own battery, which the first test reads as a full 10 kWh.
    /// </summary>
    private static ModHarness Telescope(double ra, double dec, double? chargeJoules = null)
    {
        var harness = new ModHarness(ModHarness.LookingAt(ra, dec, telescope: true) with { BatteryChargeJoules = chargeJoules });
        // Stabilizer off so only the main switch draws power; crosshair off so nothing is picked
        // until a test turns it on.
        harness.Check("Stabilize", false);
        harness.Check("Crosshair", false);
        // 10x gives the 5 degree field and 1x the 600 px viewport that later asserts expect.
        harness.Do(ImGuiHost.Choose("Zoom", "10x (5°)"));
        harness.Do(ImGuiHost.Choose("Viewport size", "1x"));
        return harness;
    }

    [Fact]
    public void MainPowerOpensTheDoorThenClaimsTheViewportAndOffOrAHiddenViewportEndsIt()
    {
        using var harness = Telescope(5.588, -5.39);
        Assert.Contains("Charge 10.00 kWh / 10.00 kWh", Lines);
        Assert.Contains("Aperture door: closed", Lines);

        harness.Check(Power, true);
        // After 60 frames the door is still opening and no viewport has been claimed yet.
        harness.Frames(60);
        Assert.Contains("Aperture door: opening...", Lines);
        Assert.Null(Owned);
        // After 190 frames in all, the door is open and only now is the viewport claimed.
        harness.Frames(130);
        Assert.Contains("Aperture door: open", Lines);
        var viewport = Assert.IsAssignableFrom<IGameViewport>(Owned);
        Assert.True(viewport.Visible);
        Assert.Equal("Telescope##OhMyStarsTelescope", viewport.Name);
        Assert.Equal("_connector1", viewport.FixedController.DockingConnector?.Id);
        Assert.Equal(new int2(600, 600), viewport.Size);
        Assert.Equal(5f, viewport.GetCamera().FieldOfView);
        // The docked camera looks along the boresight.
        var (ra, dec) = GalacticPlane.EclipticToRaDec(viewport.GetCamera().GetForwardEcl());
        Assert.Equal(5.588, ra, 3);
        Assert.Equal(-5.39, dec, 3);

        harness.Do(ImGuiHost.Choose("Zoom", "100x (0.5°)"));
        harness.Do(ImGuiHost.Choose("Viewport size", "1.5x"));
        // The zoom labels carry the field: 10x is 5 degrees and 100x is 0.5 degrees; 1.5x turns
        // 600 px into 900 px.
        Assert.Equal(0.5f, viewport.GetCamera().FieldOfView);
        Assert.Equal(new int2(900, 900), viewport.Size);

        // Switching off releases, hides and undocks the viewport at once, before any frame, while
        // the door still needs frames to close.
        harness.Check(Power, false);
        Assert.Null(Owned);
        Assert.False(viewport.Visible);
        Assert.Null(viewport.FixedController.DockingConnector);
        Assert.Contains("Aperture door: closing...", Lines);
        harness.Frames(180);
        Assert.Contains("Aperture door: closed", Lines);

        // The user closes the viewport window: the telescope switches off.
        harness.Check(Power, true);
        // The door was fully closed, so 185 frames are waited to reopen it and claim the viewport
        // again.
        harness.Frames(185);
        Assert.NotNull(Owned);
        // Closing the window from outside turns the main switch back to Off within two frames.
        ViewportRegistry.CloseSecondaryViewport();
        harness.Frames(2);
        Assert.Contains($"[Button] {Power}: Off", Lines);
        Assert.Null(Owned);
    }

    // Each row takes another branch of the patched UpdateModules: the switch (requested by the
    // main switch or the stabilizer), the draw (own, own + 500 W, flat 500 W) and the energy.
    [Theory]
    [InlineData(false, false, 0)]
    [InlineData(false, true, 500)]
    [InlineData(true, false, 120)]
    [InlineData(true, true, 620)]
    public void BatteryDrainsAtTheShownDrawAndSaveDataKeepsTheMainSwitch(bool main, bool stabilize, double watts)
    {
        // The Telescope helper starts with stabilizer off, so each row sets both switches from a
        // known state.
        using var harness = Telescope(5.588, -5.39);
        harness.Check(Power, main);
        harness.Check("Stabilize", stabilize);
        // One frame lets the switches take effect before the charge is sampled.
        harness.Frames();
        var consumer = harness.Scene.Consumer!;
        var before = harness.Scene.Battery.Charge.Value;
        harness.Frames(60);
        // The drop is watts times 60 frames times the frame length; for the 620 W row, 620 x 60 x
        // FrameSeconds joules.
        Assert.Equal(watts * 60 * ModHarness.FrameSeconds, before - harness.Scene.Battery.Charge.Value, 6);
        Assert.Equal(watts > 0, consumer.IsSwitchedOn());
        // Exactly one Charge line, with a Draw suffix only when something draws power.
        var readout = Assert.Single(Lines, line => line.StartsWith("Charge "));
        if (watts > 0) Assert.EndsWith($"Draw {watts} W", readout);
        else Assert.DoesNotContain("Draw", readout);
        // Running on the stabilizer alone is still saved as switched off.
        Assert.Equal(main, Assert.IsType<PowerConsumer.SaveData>(consumer.GetSaveData()).Active);
    }

    [Fact]
    public void EmptyBatteryShowsInsufficientPowerAndDrawsNoViewportOverlay()
    {
        // Zero joules: the telescope is switched on but has nothing to run on.
        using var harness = Telescope(5.588, -5.39, chargeJoules: 0);
        harness.Check(Power, true);
        harness.Check("Crosshair", true);
        harness.Frames(190);
        Assert.Contains("Insufficient electrical power - telescope is not operating.", Lines);
        // The viewport is still claimed; only its overlay is missing, even with the crosshair on.
        Assert.NotNull(Owned);
        Assert.Empty(Foreground);
    }

    [Fact]
    public void WithoutThePartItSaysSoAndADoorlessPartClaimsTheViewportOnceItIsFree()
    {
        using var harness = new ModHarness();
        Assert.Contains("No telescope part on the controlled vehicle.", Lines);
        Assert.DoesNotContain(Lines, line => line.StartsWith($"[Button] {Power}"));

        // This part has a 120 W consumer and the _connector1 connector the viewport docks to, but
        // no door.
        var part = harness.Scene.Vehicle.AddPart(new Part("HubbleTube_Prefab_MainTube"));
        part.Modules.Add(new PowerConsumer(new Watts(120)));
        part.AddConnector("_connector1");
        // Another owner holds the viewport first, so the telescope cannot claim it.
        var other = new OtherOwner();
        Assert.True(ViewportRegistry.TryClaimSecondaryViewport(other, out _));
        harness.Check(Power, true);
        harness.Frames(2);
        Assert.DoesNotContain(Lines, line => line.StartsWith("Aperture door"));
        Assert.Contains("No camera viewport is available (close a docking camera and reactivate).", Lines);

        // After the release the telescope claims the viewport within two frames without the power
        // being toggled again.
        ViewportRegistry.ReleaseSecondaryViewport(other);
        harness.Frames(2);
        Assert.NotNull(Owned);
        Assert.DoesNotContain(Lines, line => line.StartsWith("No camera viewport"));
    }

    /// <summary>
    /// An empty owner whose only job is to hold the viewport.
    /// </summary>
    private sealed class OtherOwner : IViewportOwner;

    [Fact]
    public void PoweredViewportDrawsTheLoadedStarsInTheZoomFieldWithTheOverlayAndCrosshair()
    {
        var folder = Directory.CreateTempSubdirectory("oms-telescope-");
        try
        {
            var csv = Path.Combine(folder.FullName, "stars.csv");
            File.WriteAllLines(csv,
            [
                "id,proper,ra,dec,mag,ci,dist",
                "1,theta1 Ori C,5.588139,-5.389694,5.13,0.02,410",
                "2,iota Ori,5.590863,-5.909889,2.77,-0.24,412",
                "3,42 Ori,5.590585,-4.838250,4.59,-0.19,260",
                "4,Betelgeuse,5.919531,7.407056,0.45,1.85,152.7",
                "5,Rigel,5.242297,-8.201639,0.18,-0.03,264.6",
            ]);
            var binary = Path.Combine(folder.FullName, "stars.bin");
            StarBinaryGenerator.GenerateBinary(csv, binary, new GeneratorOptions());

            using var harness = Telescope(5.588139, -5.389694);
            var technique = new InstancedStarTechnique();
            Assert.Equal(6, technique.LoadBinary(binary));
            // Installed as the game's star technique so the telescope draws these rows; the
            // finally block clears it again.
            KSA.Program.StarTechnique = technique;
            harness.Do(ImGuiHost.Click("Stars"));
            harness.Check(Power, true);
            harness.Check("Crosshair", true);
            harness.Frames(185);

            var commands = Foreground;
            // The overlay is clipped to a 600 px square from (1300, 80) to (1900, 680), pushed
            // first and popped last.
            Assert.Equal("clip-push", commands[0].Kind);
            Assert.Equal([new float2(1300, 80), new float2(1900, 680)], commands[0].Points);
            Assert.Equal("clip-pop", commands[^1].Kind);
            // theta1 Ori C at the centre, iota and 42 Ori with their halos; Betelgeuse and Rigel
            // lie outside the 5 degree field.
            var stars = commands.Where(command => command.Kind == "circle-filled").ToList();
            Assert.Equal(5, stars.Count);
            // (1600, 380) is the centre of that square, where the boresight star falls.
            Assert.Contains(stars, star => Math.Abs(star.Points[0].X - 1600) < 1 && Math.Abs(star.Points[0].Y - 380) < 1);
            // Five filled circles are three stars plus two halos of alpha 36.
            Assert.Equal(2, stars.Count(star => star.Color.A == 36));
            // The boundary lines of the overlay set and the white crosshair arms.
            Assert.Contains(commands, command => command.Kind == "line" && command.Color.A == 128);
            // Boundary lines are drawn at alpha 128; the two opaque white lines are the crosshair
            // arms.
            Assert.Equal(2, commands.Count(command => command.Kind == "line" && command.Color == new ImColor8(255, 255, 255, 255)));

            harness.Do(ImGuiHost.Choose("Zoom", "100x (0.5°)"));
            // At 0.5 degrees, iota and 42 Ori, each about 0.5 degrees from the centre, drop out.
            Assert.Single(Foreground, command => command.Kind == "circle-filled");
        }
        finally
        {
            KSA.Program.StarTechnique = null;
            folder.Delete(recursive: true);
        }
    }

    [Fact]
    public void CrosshairPicksByTheDisplayShownAndTheReadoutNamesIt()
    {
        // Aimed at Castor B, 2" from Castor A.
        using var harness = Telescope(7.576723, 31.889195);
        // The main view looks the other way, so the picks must test the telescope's own view.
        harness.Scene.Camera.LookAt(-GalacticPlane.RaDecToEcliptic(7.576723, 31.889195), new double3(0, 0, 1));
        // 185 frames suffice for the door to open and the viewport to be claimed.
        harness.Check(Power, true);
        harness.Check("Crosshair", true);
        harness.Frames(185);

        // Stars: the nearest catalogue star.
        harness.Do(ImGuiHost.Click("Stars"));
        // The Stars display picks the nearest catalogue star, which here is Castor B.
        Assert.Equal(3685002, OhMyStarsWindow.SelectedOmsId);
        Assert.Contains("Henry Draper: 60178", Readout);

        // Multi with rings: the ringed primary.
        harness.Do(ImGuiHost.Click("Multi"));
        harness.Check("Highlight multi star systems", true);
        harness.Frames(2);
        // With rings shown, the Multi display picks the ringed primary instead.
        Assert.Equal(36850, OhMyStarsWindow.SelectedOmsId);
        Assert.Contains("Castor", Readout);
        Assert.Contains("Henry Draper: 60179", Readout);

        // Deep Sky: the ringed object at the centre replaces the chosen one.
        harness.Scene.Vehicle.BoresightEcl = GalacticPlane.RaDecToEcliptic(5.588, -5.39);
        harness.Do(ImGuiHost.Click("Deep Sky"));
        harness.Check("Show deep sky objects", true);
        // The header is clicked only when listed as [>], the same check the picking tests make.
        if (Lines.Contains("[>] DeepSkyVisibilityOptions")) harness.Do(ImGuiHost.Click("DeepSkyVisibilityOptions"));
        harness.Check("All object types", true);
        // Andromeda is chosen by hand; the crosshair pick at M42 must replace it.
        harness.Do(ImGuiHost.Choose("DeepSkyObjects", "NGC0224 / M031 - Andromeda Galaxy"));
        harness.Frames(2);
        // The fourth readout line names the picked object.
        Assert.StartsWith("NGC1976 / M042", Readout.Split('\n')[3]);
        Assert.DoesNotContain("M031", Readout);
    }

    // Shift of a star direction for an observer away from the origin.
    [Theory]
    [InlineData(0f, 0.5, false, 1, 0)]      // unknown distance: the direction is kept
    [InlineData(1f, 1.0, false, 0.70710678, -0.70710678)] // 1 pc star seen from (0, 1, 0) pc
    [InlineData(1f, 0.0, true, 1, 0)]       // observer at the star: hidden, direction kept
    public void ShiftMovesStarDirectionsForTheObserver(float inverseParsecs, double observerY, bool hidden, double x, double y)
    {
        // In the hidden row the observer stands at (1, 0, 0) pc, where a star 1 pc away along x
        // lies.
        var observer = new double3(hidden ? 1 : 0, observerY, 0);
        // Row two: star at (1, 0, 0) pc minus observer (0, 1, 0) pc gives (1, -1, 0), normalized
        // to (0.7071, -0.7071).
        var shifted = GameStarSpace.Shift(new double3(1, 0, 0), inverseParsecs, observer, out var isHidden);
        Assert.Equal(hidden, isHidden);
        Assert.Equal(x, shifted.X, 6);
        Assert.Equal(y, shifted.Y, 6);
        Assert.Equal(0, shifted.Z, 6);
    }
}
