/*
 * Checks config hot reload: a cfg file edited on disk is re-read while frames run, and the new
 * icon group, opacity and scale reach markers that are already live, with a report line written to
 * the log. Every test edits the single shared Host.ConfigPath through SaveCfg and runs frames long
 * enough for the reload to happen. The first test restores the default values in its finally
 * block, and the next test's expected report relies on those defaults.
 */
using System.Text.RegularExpressions;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Managers;
using UnityEngine;
using Xunit;

namespace ItemMarker.Tests;

public class HotReloadTests
{
    /// <summary>Saves the cfg as a user would: the named keys take new values and the stamp moves on.</summary>
    private static void SaveCfg(params (string Key, string Value)[] edits)
    {
        // The key goes into the pattern unescaped, and with multiline mode the whole key = value
        // line is replaced.
        var text = File.ReadAllText(Host.ConfigPath);
        foreach (var (key, value) in edits)
            text = Regex.Replace(text, "(?m)^" + key + " = .*$", key + " = " + value);
        File.WriteAllText(Host.ConfigPath, text);
        // The write time is set Host.Log.Count seconds past now, so the stamp moves later than the
        // last save's whenever log lines were added in between.
        File.SetLastWriteTimeUtc(Host.ConfigPath, DateTime.UtcNow.AddSeconds(Host.Log.Count));
    }

    [Fact]
    public void SavingTheCfgAppliesANewGroupAndMultipliersToALiveMarker()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_9", zone);
        level.Enter();
        var marker = TestLevel.MarkerOf(ammo);
        int from = Host.Log.Count;
        try
        {
            SaveCfg(("IconGroup", "Minecraft"), ("OpacityMultiplier", "0.5"), ("IconScaleMultiplier", "1.5"));
            // 1.2 seconds of frames gives the reload time to notice the stamp, read the file and
            // apply it.
            FrameLoop.Run(1.2f);
            Assert.Equal("Minecraft", IconManager.CurrentGroup);
            Assert.True(IconManager.TryGetCustomIcon("AMMO_PACK", out var sprite));
            Assert.Same(sprite, marker.m_icon.sprite);
            // 0.45 is the 0.5 multiplier times the marker's own 0.9 normal alpha.
            Assert.Equal(0.45f, marker.m_alphaNormal, 3);
            // 0.6 is the 1.5 multiplier times the 0.4 holder baseline.
            Assert.Equal(0.6f, marker.m_iconHolder.localScale.x, 3);
            Assert.Contains(ConfigReloadReport.Success(0.5f, 1.5f), Host.LinesSince(from));

            // An out-of-range value is clamped by the setting's range before it is applied.
            SaveCfg(("OpacityMultiplier", "7"));
            FrameLoop.Run(1.2f);
            // The value 7 is clamped to 1, so the alpha is 1 times 0.9.
            Assert.Equal(0.9f, marker.m_alphaNormal, 3);
            Assert.Contains(ConfigReloadReport.Success(1f, 1.5f), Host.LinesSince(from));

            // A save that lands after the reload read the file, before its apply, is reloaded too.
            EventHandler saveAgain = null;
            // The handler removes itself first, so only the first reload triggers the extra save.
            saveAgain = (_, _) =>
            {
                Host.Plugin.Config.ConfigReloaded -= saveAgain;
                SaveCfg(("IconScaleMultiplier", "1.25"));
            };
            Host.Plugin.Config.ConfigReloaded += saveAgain;
            SaveCfg(("OpacityMultiplier", "0.5"));
            FrameLoop.Run(1.2f);
            // 0.5 is 1.25 times 0.4; a holder scale of 0.6 would mean the second save was lost.
            Assert.Equal(0.5f, marker.m_iconHolder.localScale.x, 3);
        }
        finally
        {
            // The defaults are restored so later tests see opacity 0.8 and scale 0.85.
            SaveCfg(("IconGroup", "Helldivers2V2"), ("OpacityMultiplier", "0.8"), ("IconScaleMultiplier", "0.85"));
            FrameLoop.Run(1.2f);
        }
        // 0.34 is 0.85 times 0.4, which shows the restoring reload reached the marker.
        Assert.Equal(0.34f, marker.m_iconHolder.localScale.x, 3);
    }

    [Fact]
    public void AnUnreadableCfgIsReportedOnceAndRetriedUntilItReads()
    {
        int from = Host.Log.Count;
        SaveCfg(("IconScaleMultiplier", "0.86"));
        // FileShare.None keeps the file locked for the whole run, so every read attempt in it
        // fails.
        using (new FileStream(Host.ConfigPath, FileMode.Open, FileAccess.Read, FileShare.None))
            FrameLoop.Run(1.2f);
        var lines = Host.LinesSince(from);
        // However many retries fail during the lock, the failure is logged exactly once and no
        // success is reported.
        Assert.Single(lines, line => line.StartsWith(ConfigReloadReport.FailurePrefix));
        Assert.DoesNotContain(lines, line => line.StartsWith(ConfigReloadReport.SuccessPrefix));

        SaveCfg(("IconScaleMultiplier", "0.85"));
        FrameLoop.Run(1.2f);
        // The opacity is 0.8 because it comes from the defaults left by the earlier restore.
        Assert.Contains(ConfigReloadReport.Success(0.8f, 0.85f), Host.LinesSince(from));
    }
}
