using Brutal.ImGuiApi;
using Xunit;

namespace OhMyStars.Tests;

public class StartTests
{
    [Fact]
    public void LoadDrawsTheWindowAndOverlayAndASavedSettingIsReadBackAtTheNextStart()
    {
        using (var harness = new ModHarness(ModHarness.LookingAt(5.588, -5.39)))
        {
            Assert.Contains("[Button] Stars: ", ModHarness.Transcript);
            Assert.Contains("[Button] Multi: ", ModHarness.Transcript);
            Assert.Contains("[Button] Deep Sky: ", ModHarness.Transcript);
            // The Orion boundary lines are in the main view's overlay.
            Assert.Contains(ImGuiHost.DrawCommandsOf("background"), command => command.Kind == "line");
            harness.Do(ImGuiHost.Click("Deep Sky"));
            harness.Check("Show nebula outlines", true);
        }
        // Unload flushed the pending change at once.
        Assert.Contains("DeepSkyShowNebulaOutlines=True", File.ReadAllLines(ModHarness.SettingsPath));

        using (new ModHarness(keepSettings: true))
            Assert.True(DeepSkyView.Settings.ShowNebulaOutlines);
    }
}
