using Brutal.ImGuiApi;
using KSA;
using StarMap.API;
using Xunit;

// The mod keeps its state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OhMyStars.Tests;

/// <summary>
/// Drives the mod as the host example does: a scene, the loader stand-in calling the mod's entry
/// class, frames and scripted user actions. Unloads the mod on dispose.
/// </summary>
internal sealed class ModHarness : IDisposable
{
    public const double FrameSeconds = 1.0 / 60.0;

    public static string SettingsPath => ModPaths.Combine("OhMyStars.settings");

    public Scene Scene { get; }
    public LoadedMod Mod { get; }

    /// <param name="keepSettings">False starts from defaults by deleting the saved settings.</param>
    public ModHarness(SceneOptions? options = null, bool keepSettings = false)
    {
        if (!keepSettings) File.Delete(SettingsPath);
        Game.Reset();
        Scene = Game.CreateScene(options);
        Mod = ModLoader.Load(typeof(OhMyStarsMod).Assembly);
        Mod.AllModsLoaded();
        Settle();
    }

    /// <summary>Camera options looking at a point given in RA hours and Dec degrees.</summary>
    public static SceneOptions LookingAt(double raHours, double decDegrees, float fov = 60f, bool telescope = false) =>
        new() { LookEcl = GalacticPlane.RaDecToEcliptic(raHours, decDegrees), FieldOfViewDegrees = fov, Telescope = telescope };

    public static string Transcript => ImGuiHost.TranscriptText;

    public void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) Game.RunFrame(Mod, FrameSeconds);
    }

    /// <summary>Runs frames until the action's widget took it, then until loads settle.</summary>
    public void Do(UiAction action)
    {
        for (var i = 0; i < 600 && !action.Done; i++) Frames();
        Assert.True(action.Done, $"No widget took {action}.\n{Transcript}");
        Settle();
    }

    /// <summary>Sets a checkbox (or an On/Off button) to the wanted state, whatever it was.</summary>
    public void Check(string label, bool on)
    {
        Frames();
        bool Shows(bool state) => ImGuiHost.Transcript.Any(line => line.Trim() == (state ? "[x] " : "[ ] ") + label
            || line.Trim() == $"[Button] {label}: {(state ? "On" : "Off")}");
        if (Shows(!on)) Do(ImGuiHost.Click(label));
        else Assert.True(Shows(on), $"No checkbox or On/Off button {label}.\n{Transcript}");
    }

    /// <summary>Runs frames until no line says "Loading" for three frames (at most about 20 s).</summary>
    public void Settle()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (var quiet = 0; quiet < 3 && clock.Elapsed < TimeSpan.FromSeconds(20);)
        {
            Frames();
            if (ImGuiHost.Transcript.Any(line => line.Contains("Loading", StringComparison.Ordinal))) { quiet = 0; Thread.Sleep(5); }
            else quiet++;
        }
    }

    public void Dispose() => Mod.Unload();
}
