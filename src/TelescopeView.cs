using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;
using KSA;

namespace OhMyStars;

internal static partial class TelescopeView
{
    public static bool shouldStabilize = false;

    // Flat electrical burn added while the ACS actively damps rotation rates. This is a
    // behaviour knob, not a computed orbital-mechanics quantity.
    private const float StabilizeWatts = 500f;

    // The KSA part template that carries the telescope modules.
    private const string PartTemplateId = "HubbleTube_Prefab_MainTube";

    // Boresight connector the telescope camera docks to.
    private const string BoresightConnectorId = "_connector1";

    // Window name of the telescope viewport.
    private const string ViewportWindowName = "Telescope##OhMyStarsTelescope";

    /// <summary>
    /// Empty type used only as an identity key for the viewport registry; the single Owner instance
    /// must be used for every claim, lookup and release.
    /// </summary>
    private sealed class ViewportOwner : IViewportOwner;

    private static readonly ViewportOwner Owner = new();

    private static Vehicle? _vehicle;

    private static Part? _part;

    private static PowerConsumer? _consumer;

    // Consumer whose draw the power patches adjust; read from the power update.
    private static volatile PowerConsumer? _powerConsumer;

    private static Part.Connector? _boresight;

    // Aperture door animation on the telescope part, if it has one.
    private static KeyframeAnimationModule? _doorAnimation;

    // Loaded star list, refreshed when the loaded count changes.
    private static List<GameStarSpace.LoadedStar>? _starCache;

    /// <summary>
    /// -1 forces a load on the first draw even when zero stars are loaded.
    /// </summary>
    private static int _starCacheCount = -1;

    // Set when the last claim attempt failed; lets the panel explain why the viewport is absent.
    private static bool _viewportClaimFailed;

    /// <summary>
    /// Fov is in degrees and drives both the camera FOV and star culling. Magnification is roughly
    /// 50 / Fov, e.g. 50 / 0.167 ≈ 300.
    /// </summary>
    private static readonly (string Label, float Fov, float Magnification)[] ZoomLevels =
    [
        ("1x (50°)",      50f,     1f),
        ("2.5x (20°)",    20f,     2.5f),
        ("5x (10°)",      10f,     5f),
        ("10x (5°)",      5f,      10f),
        ("25x (2°)",      2f,      25f),
        ("50x (1°)",      1f,      50f),
        ("100x (0.5°)",   0.5f,    100f),
        ("200x (0.25°)",  0.25f,   200f),
        ("300x (0.167°)", 0.167f,  300f),
        ("400x (0.125°)", 0.125f,  400f),
    ];

    private static readonly (string Label, int FlipMode, bool FlipV, bool FlipH)[] TelescopeType =
    [
        ("No image flip", 0, false, false),
        ("Telescope standard / straight through", 1, true,  true),
        ("Telescope w/ star diagonal vertical",   2, true,  false),
        ("Telescope w/ star diagonal horizontal", 3, false, true),
    ];

    // Viewport scale for the already-sized telescope window: the window starts
    // at the square BaseViewportSize; these multipliers scale that renderer.
    private static readonly float[] ViewportSizeMultipliers = [0.5f, 0.75f, 1f, 1.25f, 1.5f, 1.75f, 2f];
    /// <summary>
    /// Index 2 is the 1x multiplier, a 600 px side.
    /// </summary>
    private static int _viewportSizeIndex = 2;

    // Base square viewport side in pixels, scaled by the viewport-size combo.
    private const int BaseViewportSizePixels = 600;

    /// <summary>
    /// Invariant "0.##" formatting: 0.75 gives "0.75x", 1 gives "1x", 1.5 gives "1.5x".
    /// </summary>
    internal static string ViewportSizeLabel(int index) =>
        ViewportSizeMultipliers[index].ToString("0.##", CultureInfo.InvariantCulture) + "x";

    // Square viewport side in pixels for the current viewport-size multiplier.
    private static int2 ViewportSizePixels
    {
        get
        {
            // Example: 600 × 1.75 = 1050 px square.
            int side = (int)MathF.Round(BaseViewportSizePixels * ViewportSizeMultipliers[_viewportSizeIndex]);
            return new int2(side, side);
        }
    }

    // Resize an owned viewport and its telescope window to the chosen size.
    // Window size = viewport size + window padding on both axes.
    private static void ApplyViewportSize(IGameViewport viewport)
    {
        int2 size = ViewportSizePixels;
        ((IViewport)viewport).RequestResize(size);
        // Padding is added on both sides of each axis, plus one frame height for the title bar.
        float2 frame = new(size.X + ImGui.GetStyle().WindowPadding.X * 2f, size.Y + ImGui.GetStyle().WindowPadding.Y * 2f + ImGui.GetFrameHeight());
        ImGui.SetWindowSize(ViewportWindowName, ref frame, ImGuiCond.Always);
    }

    /// <summary>
    /// Index 3 is 10x, a 5° FOV.
    /// </summary>
    private static int _zoomIndex = 3;

    private static bool drawCrosshair = false;

    internal static bool CrosshairPicking => TelescopePresent && IsActive && IsPowered && drawCrosshair;

    internal static bool TelescopePresent { get; private set; }

    /// <summary>
    /// A missing consumer counts as inactive.
    /// </summary>
    internal static bool IsActive => _consumer?.LightIsActive == true;

    /// <summary>
    /// This is the consumer's actual switched-on state, separate from the LightIsActive request, so
    /// "active but not powered" can occur.
    /// </summary>
    private static bool IsPowered => _consumer?.IsSwitchedOn() ?? false;

    // Installs the power patches that add the stabilizer draw to the telescope's consumer
    // and keep an explicit off state in its save data.
    internal static void ApplyPatches(Harmony harmony)
    {
        harmony.CreateClassProcessor(typeof(PowerUpdatePatch)).Patch();
        harmony.CreateClassProcessor(typeof(PowerSavePatch)).Patch();
    }

    // ACS rotation stabilization draws from the telescope's own electrical system: only while
    // stabilization is requested, for the tracked telescope consumer on the controlled vehicle.
    private static bool UsesStabilizerPower(PowerConsumer consumer) =>
        shouldStabilize && ReferenceEquals(consumer, _powerConsumer) &&
        consumer.Parent.Tree?.OwningVehicle is { } owner && owner == Program.ControlledVehicle;

    // The consumer counts as switched on while its own switch is on or the stabilizer draws from it.
    private static bool ConsumerRequested(PowerConsumer consumer) =>
        consumer.LightIsActive || UsesStabilizerPower(consumer);

    // 500 W sustains the ACS hold; it adds to the telescope's own draw while that is switched on.
    private static Watts ConsumerDraw(PowerConsumer consumer)
    {
        // Examples: telescope on and consuming 120 W while stabilizing gives 620 W; telescope off
        // but stabilizing gives a flat 500 W.
        if (UsesStabilizerPower(consumer))
            return consumer.LightIsActive ? consumer.Consumed + StabilizeWatts : new Watts(StabilizeWatts);
        return consumer.Consumed;
    }

    private static Joules ConsumerEnergy(PowerConsumer consumer, double seconds) =>
        ConsumerDraw(consumer).Integrate(seconds);

    internal static void Update()
    {
        FindTelescope();
        // Copied after FindTelescope so the patches never see a consumer from a part that is gone.
        _powerConsumer = _consumer;

        if (!TelescopePresent)
        {
            ReleaseViewport();
            return;
        }

        // The aperture door opens while the telescope is on and closes otherwise.
        if (_doorAnimation is not null)
            _doorAnimation.TimeGoal = IsActive ? _doorAnimation.Shared.Duration : 0f;

        if (!IsActive)
        {
            ReleaseViewport();
            return;
        }

        if (ViewportRegistry.TryGetOwned(Owner, out IGameViewport? owned))
        {
            // A hidden owned viewport means its window was closed, so the telescope is switched
            // off too.
            if (!owned!.Visible)
            {
                Deactivate();
                return;
            }

            // Both are reapplied every tick because FindTelescope re-reads the boresight each tick
            // and the zoom combo can change the FOV.
            owned.FixedController.DockingConnector = _boresight;
            owned.GetCamera().SetFieldOfView(ZoomLevels[_zoomIndex].Fov);
            return;
        }

        // Claim the viewport once the aperture door is open; retried every tick until it succeeds.
        if (DoorState == KeyframeAnimationModule.DeploymentState.Deployed)
            ClaimViewport();
    }

    private static void FindTelescope()
    {
        // Everything is cleared first, so a vehicle switch or a lost part leaves no stale
        // references.
        _vehicle = null;
        _part = null;
        _consumer = null;
        _boresight = null;
        _doorAnimation = null;
        TelescopePresent = false;

        if (Program.EditorFlag || !Program.IsControlledVehicleActive)
            return;

        Vehicle? vehicle = Program.ControlledVehicle;
        if (vehicle is null)
            return;

        foreach (Part part in vehicle.Parts.Parts)
        {
            // Only the first part with this template is used.
            if (part.Template?.Id != PartTemplateId)
                continue;

            Span<PowerConsumer> consumers = part.Modules.Get<PowerConsumer>();
            // A matching part without a PowerConsumer ends the search, and later parts are not
            // checked.
            if (consumers.IsEmpty)
                break;
            _vehicle = vehicle;
            _part = part;
            _consumer = consumers[0];
            Span<KeyframeAnimationModule> animations = part.Modules.Get<KeyframeAnimationModule>();
            if (!animations.IsEmpty)
                _doorAnimation = animations[0];
            foreach (Part.Connector connector in part.Connectors)
            {
                if (connector.Id == BoresightConnectorId)
                {
                    _boresight = connector;
                    break;
                }
            }
            TelescopePresent = true;
            break;
        }
    }

    internal static void Activate()
    {
        if (_consumer is null)
            return;

        _consumer.LightIsActive = true;
    }

    internal static void Deactivate()
    {
        if (_consumer is not null)
            _consumer.LightIsActive = false;
        ReleaseViewport();
    }

    private static void ClaimViewport()
    {
        if (_vehicle is null)
            return;

        if (!ViewportRegistry.TryClaimSecondaryViewport(Owner, out IGameViewport? viewport))
        {
            _viewportClaimFailed = true;
            return;
        }

        _viewportClaimFailed = false;
        // Visible, resizable and sized first, then camera and docking, so the window opens at the
        // chosen size aimed along the boresight.
        viewport!.SetVisible(true);
        viewport.SetResizeAllowed(true);
        ApplyViewportSize(viewport);
        viewport.SetCameraMode(CameraMode.CameraController);
        viewport.FixedController.Camera.SetFollow(_vehicle, defaultOrientationCentered: true, resetMode: false);
        viewport.FixedController.DockingConnector = _boresight;
        viewport.GetCamera().SetFieldOfView(ZoomLevels[_zoomIndex].Fov);
        viewport.SetName(ViewportWindowName);
    }

    private static void ReleaseViewport()
    {
        if (ViewportRegistry.TryGetOwned(Owner, out IGameViewport? owned))
        {
            // Undocked before release, so the shared viewport is not handed back still fixed to
            // the telescope connector.
            owned!.FixedController.DockingConnector = null;
            ViewportRegistry.ReleaseSecondaryViewport(Owner);
        }

        // Cleared so the panel drops the "no viewport" message once the viewport is released.
        _viewportClaimFailed = false;
    }

    // Energy field uses kWh; power field uses W (<1kW) or kW (>=1kW).
    internal static string FormatEnergy(double joules)
    {
        // 3.6e6 J per kWh; for example 7.2e6 J gives "2.00 kWh".
        return $"{joules / 3.6e6:0.00} kWh";
    }

    internal static string FormatPower(double watts)
    {
        // Examples: 999 gives "999 W"; 1500 gives "1.50 kW".
        return watts >= 1000 ? $"{watts / 1000.0:0.00} kW" : $"{watts:0} W";
    }

    // Charge always, draw only while active or stabilizing.
    internal static void DrawElectricalReadout()
    {
        if (!TelescopePresent || !TryGetElectrical(out double charge, out double capacity, out double draw))
            return;

        string text = $"Charge {FormatEnergy(charge)} / {FormatEnergy(capacity)}";
        if (IsActive || shouldStabilize)
            text += $"   Draw {FormatPower(draw)}";

        ImGui.TextColored(ConsoleStyle.TextMuted, text);
    }

    // Draws the live telescope controls inside the shared OMS window (main toggle plus a zoom selector).
    internal static void Draw()
    {
        if (!TelescopePresent)
        {
            ImGui.TextColored(ConsoleStyle.TextMuted, "No telescope part on the controlled vehicle.");
            return;
        }

        DrawElectricalReadout();

        // Read before the button, so a click toggles from the state at the start of the frame.
        bool active = IsActive;
        if (OhMyStarsWindow.DrawCustomButton("Telescope Main Power", active))
        {
            if (active)
                Deactivate();
            else
                Activate();
        }

        if (active && !IsPowered)
            ImGui.TextColored(ConsoleStyle.Pending, "Insufficient electrical power - telescope is not operating.");

        if (active && _viewportClaimFailed)
            ImGui.TextColored(ConsoleStyle.Pending, "No camera viewport is available (close a docking camera and reactivate).");

        if (_doorAnimation is not null)
        {
            string door = DoorState switch
            {
                KeyframeAnimationModule.DeploymentState.Deployed => "Aperture door: open",
                KeyframeAnimationModule.DeploymentState.Deploying => "Aperture door: opening...",
                KeyframeAnimationModule.DeploymentState.Retracting => "Aperture door: closing...",
                _ => "Aperture door: closed",
            };
            ImGui.TextColored(ConsoleStyle.TextMuted, door);
        }

        OhMyStarsWindow.DrawThickSeparator();

        int zoomIndex = _zoomIndex;
        ImGui.SetNextItemWidth(ImGui.CalcTextSize("100x (0.5°)").X * 2f); // Sets Width to two times the length of "100x (0.5°)"
        if (ImGui.BeginCombo("Zoom", ZoomLevels[zoomIndex].Label))
        {
            for (int i = 0; i < ZoomLevels.Length; i++)
            {
                if (ImGui.Selectable(ZoomLevels[i].Label, i == zoomIndex))
                    _zoomIndex = i;
            }

            ImGui.EndCombo();
        }

        if (ImGui.BeginCombo("Viewport size", ViewportSizeLabel(_viewportSizeIndex)))
        {
            for (int i = 0; i < ViewportSizeMultipliers.Length; i++)
            {
                // A live viewport is resized only on an actual change of selection.
                if (ImGui.Selectable(ViewportSizeLabel(i), i == _viewportSizeIndex) && _viewportSizeIndex != i)
                {
                    _viewportSizeIndex = i;
                    if (ViewportRegistry.TryGetOwned(Owner, out IGameViewport? owned))
                        ApplyViewportSize(owned!);
                }
            }

            ImGui.EndCombo();
        }

        if (OhMyStarsWindow.DrawCustomButton("Crosshair", drawCrosshair))
            drawCrosshair = !drawCrosshair;

        if (OhMyStarsWindow.DrawCustomButton("Stabilize", shouldStabilize))
        {
            shouldStabilize = !shouldStabilize;
        }

        // Applies to the last item drawn, the Stabilize button.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.None))
        {
            ImGui.SetTooltip("Stabilize small residual rotation rates. Adds 0.5 kW of power draw.");
        }

        ImGui.Separator();
        ImGui.NewLine();
        DrawSelectedObjectReadout();
    }

    // Name/identifier readout of the picked object, shown in the telescope panel
    // (styled as the OMS heading) rather than in the standalone OMS window.
    private static void DrawSelectedObjectReadout()
    {
        if (OhMyStarsWindow.ContentDisplay == OhMyStarsWindow.WindowDisplay.DeepSky)
        {
            DeepSkyView.DrawTelescopeReadout();
            return;
        }

        // In Multi mode the selected primary wins, then the selected OMS star, then 0.
        long oms = OhMyStarsWindow.ContentDisplay == OhMyStarsWindow.WindowDisplay.Multi
            ? MultipleStarView.SelectedPrimaryId ?? OhMyStarsWindow.SelectedOmsId ?? 0L
            : OhMyStarsWindow.SelectedOmsId ?? 0L;
        OhMyStarsWindow.DrawStarHeadingAndIdentifiers(oms);
    }

    // Renders the catalogue overlay through StellariumRenderer into the telescope viewport,
    // but only while the telescope is switched on and powered.
    internal static void DrawViewportOverlay()
    {
        if (StarsEditWindow.VanillaMode || !TelescopePresent || !IsActive)
            return;

        if (!IsPowered)
            return;

        if (!ViewportRegistry.TryGetOwned(Owner, out IGameViewport? viewport) || !viewport!.Visible)
            return;

        // Clip to the viewport window so overlay lines never bleed onto the
        // editor/menu beyond it.
        KSA.Camera camera = viewport.GetCamera();
        float2 origin = viewport.Position;
        float2 size = new(viewport.Size.X, viewport.Size.Y);
        // Returns before the clip rect is pushed, so push and pop stay paired.
        if (size.X <= 0f || size.Y <= 0f)
            return;
        ImDrawListPtr drawList = ImGui.GetForegroundDrawList();
        float2 end = origin + size;
        drawList.PushClipRect(ref origin, ref end, true);
        StellariumRenderer.OverlayOffsetOverride = origin;
        // The finally block restores the offset override and pops the clip rect even if a renderer
        // throws.
        try
        {
            DrawBoostedStars(drawList, camera, origin);
            StellariumRenderer.DrawOverlaySet(drawList, camera, origin, size);
            if (drawCrosshair)
                DrawCrosshairPick(drawList, viewport, camera, origin, size);
        }
        finally
        {
            StellariumRenderer.OverlayOffsetOverride = null;
            drawList.PopClipRect();
        }
    }

    // Crosshair in the viewport centre to pick what the telescope is on.
    private static void DrawCrosshairPick(ImDrawListPtr drawList, IGameViewport viewport,
        Camera camera, float2 origin, float2 size)
    {
        // Each arm extends one eighth of the viewport size either side of centre; at 600 px that
        // is 75 px each way. uint.MaxValue is opaque white.
        float2 c = origin + size * 0.5f;
        float2 from = new(c.X, c.Y - size.Y * 0.125f);
        float2 to = new(c.X, c.Y + size.Y * 0.125f);
        drawList.AddLine(ref from, ref to, uint.MaxValue, 1f);
        from = new float2(c.X - size.X * 0.125f, c.Y);
        to = new float2(c.X + size.X * 0.125f, c.Y);
        drawList.AddLine(ref from, ref to, uint.MaxValue, 1f);

        // Picking runs every frame while the crosshair is on, so the selection follows the
        // pointing.
        switch (OhMyStarsWindow.ContentDisplay)
        {
            case OhMyStarsWindow.WindowDisplay.Multi when MultipleStarView.ShowPrimaryRings:
                long? primary = MultipleStarView.PickPrimary(c);
                if (primary.HasValue)
                    OhMyStarsWindow.SetSelectedOmsStar(primary.Value);
                break;
            case OhMyStarsWindow.WindowDisplay.DeepSky:
                long? pick = DeepSkyView.PickObject(c);
                if (pick.HasValue)
                    DeepSkyView.SetSelectedFromPick(pick.Value);
                break;
            default:
                PickCenterStar(viewport, camera);
                break;
        }
    }

    // Nearest catalogue star to the viewport centre via Stellarium's own centre search
    private static void PickCenterStar(IGameViewport viewport, Camera camera)
    {
        double3 dir = camera.GetForwardEcl().XYZ;
        const double maxMagnitude = 6.0;
        float2 point = new(viewport.Size.X / 2f, viewport.Size.Y / 2f);
        if (SkyCulturesRenderer.TryPickStarFaster(camera, dir, maxMagnitude, point, 20f, viewport, out int star, _ => true))
        {
            // Id 0 is treated as no pick; re-selecting the current star is skipped.
            if (star != 0 && star != OhMyStarsWindow.SelectedOmsId)
                OhMyStarsWindow.SetSelectedOmsStar(star);
        }
    }

    // Redraws the loaded stars inside the current field of view as additive mesh circles,
    // with a faint halo around the larger ones.
    private static void DrawBoostedStars(ImDrawListPtr drawList, KSA.Camera camera, float2 offset)
    {
        KSA.InstancedStarTechnique? technique = GameStarSpace.GetTechnique();
        if (technique is null)
            return;

        int count = GameStarSpace.GetLoadedCount(technique);
        // The list is reloaded only when the loaded count changes.
        if (_starCache is null || count != _starCacheCount)
        {
            _starCache = GameStarSpace.GetLoadedStars(technique);
            _starCacheCount = count;
        }

        double3 observer = GameStarSpace.GetObserverPc(camera);
        double3 forward = camera.GetForwardEcl();

        // Stars further from the view axis than the zoom level's field of view are skipped.
        double minDot = Math.Cos(ZoomLevels[_zoomIndex].Fov * (Math.PI / 180.0));
        const double skyDistance = 19.5;
        foreach (GameStarSpace.LoadedStar star in _starCache)
        {
            double3 selfShifted = GameStarSpace.Shift(
                new double3(star.Direction.X, star.Direction.Y, star.Direction.Z),
                star.InverseParsecs, observer, out bool hidden);
            // Stars flagged by Shift are skipped along with those outside the cone.
            if (hidden || double3.Dot(selfShifted, forward) < minDot)
                continue;

            float2 screen = camera.EgoToScreen(selfShifted * skyDistance, true);
            if (float.IsNaN(screen.X))
                continue;

            float2 point = screen + offset;
            // Example: Scale 24 gives 0.9 + 1.32 = 2.22 px. Only Scale above 24 gets the alpha-36
            // halo at twice the radius.
            float radius = 0.9f + star.Scale * 0.055f;
            if (star.Scale > 24)
                drawList.AddCircleFilled(ref point, radius * 2f, new ImColor8(star.R, star.G, star.B, 36), 0);
            drawList.AddCircleFilled(ref point, radius, new ImColor8(star.R, star.G, star.B, 255), 0);
        }
    }

    // Routes UpdateModules' switch check, draw field and energy integration through
    // the stabilizer-aware helpers above.
    [HarmonyPatch(typeof(PowerConsumer), nameof(PowerConsumer.UpdateModules))]
    private static class PowerUpdatePatch
    {
        /// <summary>
        /// Rewrites three spots in UpdateModules while keeping the evaluation stack as it was. A
        /// LightIsActive load becomes ConsumerRequested(consumer), which takes the same instance
        /// reference. The Ldflda of Consumed becomes a Nop, so the consumer reference stays on the
        /// stack. Watts.Integrate then becomes ConsumerEnergy(consumer, seconds).
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo switchField = AccessTools.Field(typeof(PowerConsumer), nameof(PowerConsumer.LightIsActive));
            FieldInfo drawField = AccessTools.Field(typeof(PowerConsumer), nameof(PowerConsumer.Consumed));
            MethodInfo requestedMethod = AccessTools.Method(typeof(TelescopeView), nameof(ConsumerRequested));
            MethodInfo integrateMethod = AccessTools.Method(typeof(Watts), nameof(Watts.Integrate));
            MethodInfo energyMethod = AccessTools.Method(typeof(TelescopeView), nameof(ConsumerEnergy));
            int switches = 0, draws = 0, integrations = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.LoadsField(switchField))
                { instruction.opcode = OpCodes.Call; instruction.operand = requestedMethod; switches++; }
                else if (instruction.opcode == OpCodes.Ldflda && Equals(instruction.operand, drawField))
                { instruction.opcode = OpCodes.Nop; instruction.operand = null; draws++; }
                else if (instruction.Calls(integrateMethod))
                { instruction.opcode = OpCodes.Call; instruction.operand = energyMethod; integrations++; }
                yield return instruction;
            }

            // Each site must match exactly once; any other count throws during patching rather
            // than leaving a partly rewritten method.
            if (switches != 1 || draws != 1 || integrations != 1)
                throw new InvalidOperationException("PowerConsumer.UpdateModules no longer has the expected power switch and draw fields.");
        }
    }

    // Saves the telescope consumer as inactive while its main switch is off, so the
    // user's explicit off state survives a reload.
    [HarmonyPatch(typeof(PowerConsumer), nameof(PowerConsumer.GetSaveData))]
    private static class PowerSavePatch
    {
        private static void Postfix(PowerConsumer __instance, ModuleBase.SaveDataBase __result)
        {
            // Only the tracked consumer is touched, and only when its own switch is off, so
            // stabilizer draw is never saved as switched on.
            if (ReferenceEquals(__instance, _powerConsumer) && !__instance.LightIsActive &&
                __result is PowerConsumer.SaveData data)
                data.Active = false;
        }
    }
}
