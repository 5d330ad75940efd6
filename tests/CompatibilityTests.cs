/*
 * Checks how the plugin handles older and neighbouring code. Config and preset files left under
 * LegacySettings.PreviousId are imported on Load unless a file already exists under the new name.
 * PGI's EmoteLoopMode, together with the LocalLoops setting, decides whether a played emote shows
 * its preset and whether a custom command goes out. PgiReplay's Observe and AdaptCalls, patched in
 * by hand, make PGI's replay RPCs carry the observed arguments, and AdaptCalls rejects
 * instructions whose RPC call sites are missing or doubled.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakGeneralImprovements;
using Photon.Pun;
using Photon.Realtime;
using Xunit;
using Zorro.PhotonUtility;

namespace EmotePersonalityOverhaul.Tests;

public class CompatibilityTests : PluginTest
{
    private const string Wave = "A_Scout_Emote_Wave";
    /// <summary>
    /// Builds the path of a file written under the previous plugin id in the same config folder, so
    /// each test can leave old files there before Load.
    /// </summary>
    private string OldPath(string suffix) => Path.Combine(ConfigDir, LegacySettings.PreviousId + suffix);

    [Fact]
    public void BothOldFilesAreImportedAndTakeEffect()
    {
        File.WriteAllText(OldPath(".cfg"), "[Controls]\nMenuKey = F8\n");
        File.WriteAllText(OldPath(".presets.cfg"), $"[Emote.{Wave}]\nEnabled = true\nEyes = 2\n");
        Load();
        Assert.Contains("MenuKey = F8", File.ReadAllText(ConfigPath));
        Assert.Contains($"[Emote.{Wave}]", File.ReadAllText(PresetsPath));
        string log = Log.ToString();
        Assert.Contains("menu F8", log);
        // Each import must be logged exactly once, so these asserts fail if the old files are read
        // twice.
        Assert.Single(log.Split('\n'), l => l.Contains("Imported settings"));
        Assert.Single(log.Split('\n'), l => l.Contains("Imported existing emote presets"));
        Scene.Scout.refs.animations.PlayEmote(Wave);
        Assert.Equal(2, Scene.Scout.refs.customization.Shown.currentEyes);
    }

    [Fact]
    public void AFileUnderTheNewNameIsNeverOverwritten()
    {
        File.WriteAllText(OldPath(".cfg"), "[Controls]\nMenuKey = F8\n");
        // A config under the new name is written first, so it keeps F7 and no settings import is
        // logged, while the old presets, with no file of their own under the new name, are still
        // imported.
        File.WriteAllText(ConfigPath, "[Controls]\nMenuKey = F7\n");
        File.WriteAllText(OldPath(".presets.cfg"), $"[Emote.{Wave}]\nEnabled = true\n");
        Load();
        Assert.Contains("MenuKey = F7", File.ReadAllText(ConfigPath));
        Assert.Contains("menu F7", Log.ToString());
        Assert.DoesNotContain("Imported settings", Log.ToString());
        Assert.Contains("Imported existing emote presets", Log.ToString());
    }

    /// <summary>
    /// Reading the rows: LocalLooping shows the preset and sends nothing; LocalLoops = SkipPreset
    /// in the config keeps the preset from showing in that mode; NetworkedLooping shows it and
    /// sends one custom command.
    /// </summary>
    [Theory]
    [InlineData(EmoteLoopMode.LocalLooping, "", true, 0)]
    [InlineData(EmoteLoopMode.LocalLooping, "[Compatibility]\nLocalLoops = SkipPreset\n", false, 0)]
    [InlineData(EmoteLoopMode.NetworkedLooping, "", true, 1)]
    public void LoopPoliciesDecideWhatIsShownAndPublished(EmoteLoopMode mode, string config, bool shown, int sent)
    {
        Scene.Load<PeakGeneralImprovements.Plugin>();
        PeakGeneralImprovements.Plugin.EmoteLoopMode.Value = mode;
        File.WriteAllText(ConfigPath, config);
        Preset(Wave, true, ("Eyes", 2));
        Load();
        Assert.Contains("PGI replay adapter does not match these assemblies.", Log.ToString());
        CustomCommands<CustomCommandType>.Sent.Clear(); // the scene's own passport send
        Scene.Scout.refs.animations.PlayEmote(Wave);
        Assert.Equal(shown, Scene.Scout.refs.customization.Shown is not null);
        Assert.Equal(sent, CustomCommands<CustomCommandType>.Sent.Count);
    }

    private static MethodInfo ShouldKeepEmoting => AccessTools.Method(
        typeof(PeakGeneralImprovements.Plugin).Assembly.GetType("PeakGeneralImprovements.Patches.CharacterAnimationsPatch"),
        "ShouldKeepEmoting");

    private static MethodInfo Private(string name) =>
        typeof(PgiReplay).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void AdaptedReplaysCarryTheObservedVariant()
    {
        Load();
        // A Harmony instance with its own id lets the finally block remove only what this test
        // patched, so later tests see the methods unpatched.
        var harmony = new Harmony("test");
        try
        {
            harmony.Patch(AccessTools.Method(typeof(CharacterAnimations), "RPCA_PlayRemove"), postfix: new HarmonyMethod(Private("Observe")));
            harmony.Patch(ShouldKeepEmoting, transpiler: new HarmonyMethod(Private("AdaptCalls")));
            // Calling the patched RPCA_PlayRemove with Wave and true gives the Observe postfix
            // something to record; the RPCs from this call are then cleared so only the replay
            // sends are checked.
            Scene.Scout.refs.animations.RPCA_PlayRemove(Wave, true);
            PhotonView.Sent.Clear();
            ShouldKeepEmoting.Invoke(null, [Scene.Scout.refs.view, Wave, new Player(2)]);
            Assert.Equal(new[] { $"RPC RPCA_PlayRemove to Others: [{Wave}, True]", $"RPC RPCA_PlayRemove to #2: [{Wave}, True]" }, PhotonView.Sent);
            PhotonView.Sent.Clear();
            ShouldKeepEmoting.Invoke(null, [Scene.Scout.refs.view, "A_Scout_Emote_Salute", new Player(2)]);
            // Salute was never observed, so both of its RPCs carry only the emote name.
            Assert.All(PhotonView.Sent, l => Assert.EndsWith(": [A_Scout_Emote_Salute]", l));
            Assert.Equal(2, PhotonView.Sent.Count);
        }
        finally { harmony.UnpatchAll("test"); }
    }

    [Fact]
    public void AdaptCallsRefusesChangedCallSites()
    {
        var code = PatchProcessor.GetOriginalInstructions(ShouldKeepEmoting);
        bool Rpc(CodeInstruction i, Type target) => i.operand is MethodInfo m && m.Name == "RPC" && m.GetParameters()[1].ParameterType == target;
        // Rpc matches a call to a method named RPC by the type of its second parameter, which
        // tells the RpcTarget call from the Player call; dropping the first or inserting a second
        // copy of the Player call must make AdaptCalls throw.
        var missing = code.Where(i => !Rpc(i, typeof(RpcTarget))).ToList();
        Assert.Throws<InvalidOperationException>(() => PgiReplay.AdaptCalls(missing));
        var doubled = code.ToList();
        doubled.Insert(doubled.FindIndex(i => Rpc(i, typeof(Player))), doubled.First(i => Rpc(i, typeof(Player))).Clone());
        Assert.Throws<InvalidOperationException>(() => PgiReplay.AdaptCalls(doubled));
    }
}
