/*
 * Checks that the first load of the plug-in on a fresh config folder writes the default settings,
 * applies exactly twelve patches and logs its startup lines.
 */
using HarmonyLib;
using Xunit;

namespace ItemMarker.Tests;

public class StartTests
{
    [Fact]
    public void LoadOnAFreshInstallWritesTheSettingsAppliesThePatchesAndLogsTheLoadedLine()
    {
        // Touching Host.Plugin runs its static constructor once per run, so these checks see the
        // settings and log from the first load.
        _ = Host.Plugin;
        var cfg = File.ReadAllText(Host.ConfigPath);
        Assert.Contains("[Icons]", cfg);
        Assert.Contains("IconGroup = Helldivers2V2", cfg);
        Assert.Contains("OpacityMultiplier = 0.8", cfg);
        Assert.Contains("IconScaleMultiplier = 0.85", cfg);
        Assert.Contains("[Diagnostics]", cfg);
        Assert.Contains("MarkerPlacement = false", cfg);

        var patched = Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).ToList();
        // An exact count, so adding or removing any patch changes this number.
        Assert.Equal(12, patched.Count);
        Assert.Contains("SNet_Core_STEAM.OnP2PSessionRequest", patched);
        Assert.Contains("LG_ComputerTerminalCommandInterpreter.EvaluateInput", patched);

        Assert.Contains("Localization: 0 generic texts read from the archived JSON", Host.Log);
        Assert.Contains("Icon group 'Helldivers2V2': loaded 3/3 icons from " + Path.Combine(AppContext.BaseDirectory, "Assets", "icons", "Helldivers2V2"), Host.Log);
        Assert.Contains("ItemMarkerProMax 1.4.7 loaded", Host.Log);
    }
}
