using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using StarMap.API;

namespace OhMyStars;

/// <summary>
/// The mod's entry class, found and called by the mod loader.
/// </summary>
[StarMapMod]
public sealed class OhMyStarsMod
{
    private const string HarmonyId = "OhMyStars";

    private Harmony? _harmony;

    [StarMapAllModsLoaded]
    public void OnLoad()
    {
        OhMyStarsWindow.LoadSettings();
        _harmony = new Harmony(HarmonyId);
        TelescopeView.ApplyPatches(_harmony);
        IAUConstellationsRenderer.Init();
    }

    [StarMapBeforeGui]
    public void OnBeforeGui() => TelescopeView.Update();

    [StarMapAfterGui]
    public unsafe void OnAfterGui()
    {
        OhMyStarsWindow.Draw();
        if (Program.MainCamera is { } camera)
        {
            var viewport = ImGui.GetMainViewport();
            var origin = viewport == ImGuiViewport.NullPtr ? new float2(0, 0) : viewport->Pos;
            var size = viewport == ImGuiViewport.NullPtr ? ImGui.GetIO().DisplaySize : viewport->Size;
            StellariumRenderer.DrawOverlaySet(ImGui.GetBackgroundDrawList(), camera, origin, size);
            // Picks from the targets this overlay just collected, before the telescope's overlay replaces them.
            OhMyStarsWindow.PickFromMouse(camera);
        }
        TelescopeView.DrawViewportOverlay();
        DeepSkyView.FlushPendingSettings();
    }

    [StarMapUnload]
    public void OnUnload()
    {
        DeepSkyView.FlushPendingSettings(force: true);
        // Removes the power patches, so a later load applies them to the original method again.
        _harmony?.UnpatchAll(HarmonyId);
    }
}
