/*
 * Runs the mod twice: the first start lists the three section buttons and turns on nebula
 * outlines, its disposal writes that to the settings file, and the second start reads it back.
 */
using Brutal.ImGuiApi;
using Xunit;

namespace OhMyStars.Tests;

public class StartTests
{
    [Fact]
    public void LoadDrawsTheWindowAndOverlayAndASavedSettingIsReadBackAtTheNextStart()
    {
        using (var harness = new ModHarness())
        {
            Assert.Contains("[Button] Stars: ", ModHarness.Transcript);
            Assert.Contains("[Button] Multi: ", ModHarness.Transcript);
            Assert.Contains("[Button] Deep Sky: ", ModHarness.Transcript);
            harness.Do(ImGuiHost.Click("Deep Sky"));
            harness.Check("Show nebula outlines", true);
        }
        // Unload flushed the pending change at once.
        Assert.Contains("DeepSkyShowNebulaOutlines=True", File.ReadAllLines(ModHarness.SettingsPath));

        // keepSettings keeps the file the first run wrote, so the setting can only come from it.
        using (new ModHarness(keepSettings: true))
            Assert.True(DeepSkyView.Settings.ShowNebulaOutlines);
    }
}
