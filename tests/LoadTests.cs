/*
 * Checks plug-in start-up through the PluginTest harness. A normal Load must write every settings
 * section, patch CharacterAnimations.PlayEmote under Plugin.Id, log readiness and stay enabled. A
 * start that can't write its settings must log the failure and stay disabled, with PlayEmote
 * unpatched.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace EmotePersonalityOverhaul.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void LoadingWritesTheConfigPatchesTheGameAndLogsReady()
    {
        Load();
        string config = File.ReadAllText(ConfigPath);
        foreach (string section in new[] { "[General]", "[Compatibility]", "[Diagnostics]", "[Controls]", "[Controller]", "[Editor]" })
            Assert.Contains(section, config);
        Assert.Contains("MenuKey = F9", config);
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterAnimations), "PlayEmote")).Owners);
        Assert.Contains("Ready.", Log.ToString());
        Assert.True(Plugin.enabled);
    }

    [Fact]
    public void AFailingStartIsLoggedAndDisablesThePlugIn()
    {
        Directory.CreateDirectory(ConfigPath); // the settings file can't be written
        Load();
        Assert.Contains("Initialization failed", Log.ToString());
        Assert.False(Plugin.enabled);
        // GetPatchInfo returns null for a method nobody patched, so the owners fall back to an
        // empty collection.
        Assert.DoesNotContain(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(CharacterAnimations), "PlayEmote"))?.Owners ?? []);
    }
}
