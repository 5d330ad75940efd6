/*
 * Tests drive a simulated scene in a fixed order: a preset is stored for the wave emote, the
 * plug-in is loaded, then the emote plays. Each test compares the local scout's shown
 * customization with the packages recorded in CustomCommands.Sent. A begin publishes the preset
 * look and every restore publishes the passport look. The restore can be triggered by the emote
 * ending, a key, the passport, a scene change, fainting or disabling the plug-in.
 */
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.InputSystem;
using Xunit;
using Zorro.PhotonUtility;

namespace EmotePersonalityOverhaul.Tests;

// An emote's preset shown on the local scout, published to the room and taken back again.
public class PresenceTests : PluginTest
{
    const string WaveId = "A_Scout_Emote_Wave";
    /// <summary>
    /// The scout's own look, expected after every restore.
    /// </summary>
    const string Passport = "eyes 1, mouth 1, accessory 0, skin 2, hat 1, outfit 1, sash 0, medal 0";
    /// <summary>
    /// Passport with Waving's eyes 3 and hat 0 applied.
    /// </summary>
    const string Held = "eyes 3, mouth 1, accessory 0, skin 2, hat 0, outfit 1, sash 0, medal 0";

    /// <summary>
    /// Every raised package with its send options, in order, so indexes count from a test's first
    /// send.
    /// </summary>
    static List<(CustomCommandPackage<CustomCommandType> Package, RaiseEventOptions Options)> Sent
        => CustomCommands<CustomCommandType>.Sent;
    static SyncPersistentPlayerDataPackage Package(int i) => (SyncPersistentPlayerDataPackage)Sent[i].Package;
    static string Look(int i) => Package(i).Data.customizationData.ToString();
    /// <summary>
    /// Null when nothing is shown over the passport look.
    /// </summary>
    string Shown => Scene.Scout.refs.customization.Shown?.ToString();

    // Wave's preset on file, the plug-in loaded and the wave started.
    void Wave(bool enabled, params (string, int)[] slots)
    {
        // Slots are name and value pairs; enabled false stores the preset switched off.
        Preset(WaveId, enabled, slots);
        Load();
        Scene.Scout.refs.animations.PlayEmote(WaveId);
    }

    void Waving() => Wave(true, ("Eyes", 3), ("Hat", 0));

    void End()
    {
        Scene.Scout.refs.animations.EndEmote();
        // The frame lets per-frame handling run before the asserts.
        Scene.Frame();
    }

    [Fact]
    public void AnEmoteShowsItsPresetAndPublishesItOnce()
    {
        Waving();
        Scene.Frame();
        // Playing the same emote again after a frame must not publish a second time, as
        // Assert.Single checks.
        Scene.Scout.refs.animations.PlayEmote(WaveId);
        Assert.Equal(Held, Shown);
        var (_, options) = Assert.Single(Sent);
        // Actor 1 is the local player.
        Assert.Equal(1, Package(0).ActorNumber);
        Assert.Equal(Held, Look(0));
        Assert.Equal(ReceiverGroup.Others, options.Receivers);
        // Others with no target list sends to every other player in the room.
        Assert.Null(options.TargetActors);
    }

    [Theory]
    [InlineData(2)] // locked
    [InlineData(3)] // gated on a Steam stat that can't be read
    public void KeepOriginalAndUnwearableChoicesLeaveTheirSlots(int hat)
    {
        Wave(true, ("Eyes", 3), ("Mouth", -1), ("Hat", hat));
        // Mouth -1 keeps mouth 1, and the locked or unreadable hat keeps hat 1, so only eyes 3
        // differs from Passport.
        Assert.Equal("eyes 3, mouth 1, accessory 0, skin 2, hat 1, outfit 1, sash 0, medal 0", Shown);
        Assert.Equal(Shown, Look(0));
    }

    [Fact]
    public void TheEmoteEndingRestoresAndPublishesTheRestore()
    {
        Waving();
        End();
        Assert.Equal(Passport, Shown);
        // One package for the begin, one for the restore.
        Assert.Equal(2, Sent.Count);
        Assert.Equal(Passport, Look(1));
        Assert.Equal(ReceiverGroup.Others, Sent[1].Options.Receivers);
    }

    [Fact]
    public void TheRestoreKeyRestores()
    {
        Waving();
        Scene.Key(Key.F10);
        Assert.Equal(Passport, Shown);
        Assert.Equal(2, Sent.Count);
        Assert.Equal(Passport, Look(1));
    }

    [Fact]
    public void OpeningThePassportRestores()
    {
        Waving();
        Scene.Passport.Open();
        Assert.Equal(Passport, Shown);
        Assert.Equal(2, Sent.Count);
        Assert.Equal(Passport, Look(1));
    }

    [Theory]
    [InlineData("scene change")]
    [InlineData("fainting")]
    [InlineData("plug-in disabled")]
    public void AnInterruptionRestores(string why)
    {
        Waving();
        if (why == "scene change") Scene.ChangeScene("Next");
        if (why == "fainting") Scene.Scout.data.fullyConscious = false;
        if (why == "plug-in disabled") Plugin.enabled = false;
        Scene.Frame();
        Assert.Equal(Passport, Shown);
        Assert.Equal(Passport, Look(1));
    }

    [Fact]
    public void AJoinerGetsTheHeldLookOnlyWhileTheEmoteLasts()
    {
        Waving();
        Sent.Clear();
        Scene.Join(2);
        Assert.Equal(2, Sent.Count); // the host snapshot, then the held look
        Assert.Equal(Passport, Look(0));
        Assert.Equal(Held, Look(1));
        // The held look goes only to the joining actor 2, after the host snapshot.
        Assert.Equal(new[] { 2 }, Sent[1].Options.TargetActors);

        End();
        Sent.Clear();
        Scene.Join(3);
        // After the emote has ended, a joiner gets only the snapshot.
        var (_, options) = Assert.Single(Sent);
        Assert.Equal(Passport, Look(0));
        Assert.Equal(new[] { 3 }, options.TargetActors);
    }

    [Fact]
    public void ANativeSaveDuringTheEmoteYieldsWithoutARestore()
    {
        Waving();
        PersistentPlayerData saved = Scene.Players.GetPlayerData(PhotonNetwork.LocalPlayer);
        // Saving the player data the native way while the emote lasts sends that exact data
        // object.
        Scene.Players.SetPlayerData(PhotonNetwork.LocalPlayer, saved);
        Assert.Equal(2, Sent.Count); // the preset, then the native save's own package
        Assert.Same(saved, Package(1).Data);
        End();
        // Waiting past the end shows that no restore package follows the native save.
        Scene.Wait(1.5f);
        Assert.Equal(2, Sent.Count);
        Assert.Equal(Passport, Shown);
    }

    [Theory]
    [InlineData("someone else's scout")]
    [InlineData("unconscious")]
    [InlineData("preset off")]
    [InlineData("preset is the passport look")]
    public void BeginRefusesAndNothingIsShownOrSent(string why)
    {
        // Another player's ownership makes the scout non-local.
        if (why == "someone else's scout") Scene.Scout.refs.view.Owner = new Player(2);
        if (why == "unconscious") Scene.Scout.data.fullyConscious = false;
        // Eyes 1 matches Passport, so the preset would change nothing.
        Wave(why != "preset off", ("Eyes", why == "preset is the passport look" ? 1 : 3));
        Scene.Frame();
        Assert.Null(Shown);
        Assert.Empty(Sent);
    }

    [Fact]
    public void ADeclinedRestoreIsRetriedASecondLater()
    {
        Waving();
        // While disconnected, the restore package is declined, but the look is still restored
        // locally.
        PhotonNetwork.IsConnected = false;
        End();
        Assert.Equal(Passport, Shown);
        Assert.Contains("Photon declined restore", Log.ToString());
        Assert.Single(Sent);

        PhotonNetwork.IsConnected = true;
        Scene.Wait(0.9f);
        // At 0.9 s no retry has been sent yet; at 1.1 s it has, and two seconds later no further
        // send follows.
        Assert.Single(Sent);
        Scene.Wait(0.2f);
        Assert.Equal(2, Sent.Count);
        Assert.Equal(Passport, Look(1));
        Scene.Wait(2f);
        Assert.Equal(2, Sent.Count);
    }
}
