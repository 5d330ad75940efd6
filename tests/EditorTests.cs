/*
 * Drives the preset editor end to end. Each test loads the plugin, opens the editor with F9, and
 * acts through Scene's keys, clicks, pad buttons, frames and waits. Results are read back from the
 * text Scene.Describe() returns and from the presets and config files. The helpers below parse
 * lines of the form label "text" and key name [x1,y1 - x2,y2], with (focus) after the focused key,
 * so every test depends on that format.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIns;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace EmotePersonalityOverhaul.Tests;

// The preset editor driven as a player does: F9, keys, clicks and the pad, read back through Describe().
public class EditorTests : PluginTest
{
    private const string Title = "label \"Emote Personality Overhaul\"";

    private void Open() { Load(); Scene.Key(Key.F9); }

    private static string Label(string text) => $"label \"{text}\"";

    private void Sees(params string[] texts) { string page = Scene.Describe(); foreach (string t in texts) Assert.Contains(Label(t), page); }

    // Clicks the centre of a key's screen rectangle as Describe() reports it.
    private void Click(string key)
    {
        Match m = Regex.Match(Scene.Describe(), $@"key {Regex.Escape(key)} \[(-?\d+),(-?\d+) - (-?\d+),(-?\d+)\]");
        Assert.True(m.Success, "no key " + key);
        // For a line key apply [100,40 - 300,80], the click lands at (200, 60); the pattern also
        // accepts negative coordinates.
        float N(int g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        Scene.Click((N(1) + N(3)) / 2, (N(2) + N(4)) / 2);
    }

    /// <summary>
    /// Gives an empty string when no key carries (focus), because a failed match's group value is
    /// empty.
    /// </summary>
    private string Focus => Regex.Match(Scene.Describe(), @"key (\S+) \[[^\]]*\] \(focus\)").Groups[1].Value;

    /// <summary>
    /// The [^\[] run stops the search at the next section header, so only the slot of this emote's
    /// section is read; a missing slot gives an empty string.
    /// </summary>
    private string Saved(string emote, string slot) =>
        Regex.Match(File.ReadAllText(PresetsPath), $@"\[Emote\.{emote}\][^\[]*?\n{slot} = (\S+)").Groups[1].Value;

    [Fact]
    public void F9OpensOnlyWhenTheEditorCanBeUsedAndClosesIt()
    {
        // With the passport open and GUIManager refreshed, F9 must leave the editor closed; once
        // the passport is closed and the status refreshed again, F9 opens it, and input stays
        // blocked until F9 closes it.
        Load();
        Scene.Passport.Open();
        GUIManager.instance.UpdateWindowStatus();
        Scene.Key(Key.F9);
        Assert.DoesNotContain(Title, Scene.Describe());
        Scene.Passport.Close();
        GUIManager.instance.UpdateWindowStatus();
        Scene.Key(Key.F9);
        Assert.Contains(Title, Scene.Describe());
        Assert.True(GUIManager.instance.windowBlockingInput);
        Scene.Key(Key.F9);
        Assert.DoesNotContain(Title, Scene.Describe());
        Assert.False(GUIManager.instance.windowBlockingInput);
    }

    [Fact]
    public void TheFramingChoiceIsRememberedInTheConfig()
    {
        Open();
        Click("view");
        Sees("Face view");
        Assert.Contains("FullBodyPreview = true", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void TabThenEnterReachesAndActivatesAKey()
    {
        Open();
        Assert.Equal("category-0", Focus);
        Scene.Key(Key.Tab);
        Assert.Equal("category-1", Focus);
        // Enter activates the focused category without moving focus; the Mouth options appear and
        // Round must no longer be listed.
        Scene.Key(Key.Enter);
        Assert.Equal("category-1", Focus);
        Sees("Mouth", "Smile", "Grin");
        Assert.DoesNotContain(Label("Round"), Scene.Describe());
    }

    [Fact]
    public void ClickingAnOptionChangesTheDraftButNotTheScout()
    {
        Open();
        // The scout's shown look is kept so that Assert.Same can prove a draft change does not
        // reapply anything to the scout.
        var scout = Scene.Scout.refs.customization.Shown;
        Sees("Saved preset");
        Click("option-2");
        Sees("Eyes_Wide  [#2]", "Unsaved changes", "Preset on");
        Assert.Same(scout, Scene.Scout.refs.customization.Shown);
        Assert.Equal("-1", Saved(StandInScene.Emotes[0], "Eyes"));
    }

    [Fact]
    public void HoldingShiftShowsTheOriginalPassport()
    {
        Open();
        Assert.DoesNotContain(Label("Original passport"), Scene.Describe());
        // Shift is read as held state on a frame, not as a key press, so the state is set and a
        // frame is run in each direction.
        Scene.Keyboard[Key.LeftShift].isPressed = true;
        Scene.Frame();
        Sees("Original passport");
        Scene.Keyboard[Key.LeftShift].isPressed = false;
        Scene.Frame();
        Assert.DoesNotContain(Label("Original passport"), Scene.Describe());
    }

    [Fact]
    public void AHeldDpadDirectionMovesOnceThenRepeats()
    {
        Open();
        Scene.Pad[GamepadButton.DpadDown].isPressed = true;
        Scene.Frame();
        string first = Focus;
        Assert.Equal("keep", first);
        Scene.Wait(0.3f);
        Assert.Equal(first, Focus); // no repeat before the delay
        int moves = 1;
        string last = first;
        for (int i = 0; i < 42; i++)
        {
            Scene.Frame();
            if (Focus != last) { moves++; last = Focus; }
        }
        // More than two moves means at least two repeats followed the first step; staying put at
        // 0.3 s shows that the repeat delay is longer than that.
        Assert.True(moves > 2, $"{moves} moves, last on {last}"); // keep, option-0, option-3, copy
    }

    [Fact]
    public void PadBackLeavesTheEmotePage()
    {
        Open();
        Click("emotes");
        Assert.Contains("key emote-0", Scene.Describe());
        Assert.Equal("emote-0", Focus);
        // Pad East acts as back: the grid closes and focus returns to the emotes key that opened
        // it.
        Scene.PadButton(GamepadButton.East);
        string page = Scene.Describe();
        Assert.Contains(Label("Choose emote"), page);
        Assert.Contains("key category-0", page);
        Assert.DoesNotContain("key emote-0", page);
        Assert.Equal("emotes", Focus);
    }

    [Fact]
    public void ApplyWritesTheChosenOptionToThePresetsFile()
    {
        Open();
        Click("option-2");
        Click("apply");
        Sees("Preset saved");
        Assert.Equal("2", Saved(StandInScene.Emotes[0], "Eyes"));
        Assert.Equal("true", Saved(StandInScene.Emotes[0], "Enabled"));
        // Only the chosen slot is written; Mouth, which the draft never touched, stays -1.
        Assert.Equal("-1", Saved(StandInScene.Emotes[0], "Mouth"));
    }

    // Opens the editor, changes the eyes and asks to close.
    private void AskToClose()
    {
        Open();
        Click("option-2");
        // Escape with an unsaved draft opens the save prompt instead of closing the editor.
        Scene.Key(Key.Escape);
        Sees("Save your changes?", "Keep editing", "Apply and continue", "Discard changes");
    }

    [Fact]
    public void ApplyAndContinueWritesAndCloses()
    {
        AskToClose();
        Click("save-next");
        Assert.DoesNotContain(Title, Scene.Describe());
        Assert.Equal("2", Saved(StandInScene.Emotes[0], "Eyes"));
    }

    [Fact]
    public void DiscardChangesClosesAndLeavesTheFile()
    {
        AskToClose();
        string before = File.ReadAllText(PresetsPath);
        Click("discard");
        Assert.DoesNotContain(Title, Scene.Describe());
        Assert.Equal(before, File.ReadAllText(PresetsPath));
        Assert.Equal("-1", Saved(StandInScene.Emotes[0], "Eyes"));
    }

    [Fact]
    public void KeepEditingStaysWithTheDraft()
    {
        AskToClose();
        Click("stay");
        Sees("Eyes_Wide  [#2]", "Unsaved changes");
        Assert.DoesNotContain(Label("Save your changes?"), Scene.Describe());
        Assert.Equal("-1", Saved(StandInScene.Emotes[0], "Eyes"));
    }

    [Fact]
    public void CopyLookTakesAnotherEmotesSavedPresetIntoTheDraft()
    {
        // Emotes[1] gets a saved preset with Eyes 3 and Hat 1 for the first emote's draft to copy;
        // the file for Emotes[0] stays at -1 until Apply.
        Preset(StandInScene.Emotes[1], true, ("Eyes", 3), ("Hat", 1));
        Open();
        Click("copy");
        Sees("Copy look from…");
        Click("emote-1");
        Sees("Copied · Apply to save", "Eyes_Star  [#3]", "Preset on");
        Assert.Equal("-1", Saved(StandInScene.Emotes[0], "Eyes"));
        Click("apply");
        Assert.Equal("3", Saved(StandInScene.Emotes[0], "Eyes"));
        Assert.Equal("1", Saved(StandInScene.Emotes[0], "Hat"));
    }

    [Fact]
    public void ResetPresetReturnsEverySlotToKeepOriginal()
    {
        Preset(StandInScene.Emotes[0], true, ("Eyes", 1), ("Mouth", 2));
        Open();
        Sees("Eyes_Sleepy  [#1]", "Preset on");
        Click("reset");
        Sees("Reset · Apply to save", "Preset off");
        Assert.DoesNotContain(Label("Eyes_Sleepy  [#1]"), Scene.Describe());
        Click("apply");
        Assert.Equal("false", Saved(StandInScene.Emotes[0], "Enabled"));
        // Apply after Reset writes -1 into all eight slots, not only the two that were set.
        foreach (string slot in new[] { "Eyes", "Mouth", "Accessory", "Skin", "Hat", "Outfit", "Sash", "Medal" })
            Assert.Equal("-1", Saved(StandInScene.Emotes[0], slot));
    }

    [Fact]
    public void TheEmoteGridPagesToTheRemainingEmotes()
    {
        Open();
        Click("emotes");
        Sees("1 / 2", "Wave", "Bow");
        Click("next");
        string page = Scene.Describe();
        Assert.Contains(Label("2 / 2"), page);
        foreach (string name in new[] { "Clap", "Point", "Ghost" }) Assert.Contains(Label(name), page);
        // The space after each name makes the match exact, so a search for emote-1 could not match
        // emote-10. Page two holds emote-9 to emote-11 and has no next key.
        for (int i = 9; i < 12; i++) Assert.Contains($"key emote-{i} ", page);
        Assert.DoesNotContain("key emote-8 ", page);
        Assert.DoesNotContain("key next ", page);
    }

    [Fact]
    public void WithLoopOffAPlayedEmoteStopsAfterItsClip()
    {
        Open(); // Wave's clip lasts 1.5 s
        Click("loop");
        Sees("Loop off", "Pause");
        // Wave's clip is still playing at 1.4 s, and by 1.6 s it has stopped and the key shows
        // Play.
        Scene.Wait(1.4f);
        Sees("Pause");
        Scene.Wait(0.2f);
        Sees("Play");
        Assert.DoesNotContain(Label("Pause"), Scene.Describe());
    }

    [Fact]
    public void DraggingThePausedPortraitTurnsItHalfADegreeAPixel()
    {
        Open();
        Click("play"); // paused, with the pointer resting on the key
        Sees("Play");
        Transform camera = Resources.FindObjectsOfTypeAll<Camera>().Single(c => c.name == "Portrait camera").transform;
        // The camera's heading in degrees, taken from the x and z parts of its forward vector.
        double Yaw() => Math.Atan2(camera.forward.x, camera.forward.z) * 180 / Math.PI;
        double before = Yaw();
        Scene.Drag(600, 300, 700, 300);
        // A 100-pixel drag must turn the camera 50 degrees. Adding 540, taking mod 360 and
        // subtracting 180 wraps the difference into -180 to 180: a heading of 170 before and -140
        // after gives -310, then 230, then 50.
        Assert.Equal(50, (Yaw() - before + 540) % 360 - 180, 2);
    }

    [Fact]
    public void TheEmoteWithoutAClipGetsANote()
    {
        Open();
        Assert.DoesNotContain(Label("Outfit preview · motion unavailable on this rig"), Scene.Describe());
        Click("emotes");
        Click("next");
        Click("emote-11");
        Sees("Ghost", "Outfit preview · motion unavailable on this rig");
        Scene.Key(Key.F9);
        Scene.Key(Key.F9); // reopened on the same emote
        Sees("Ghost", "Outfit preview · motion unavailable on this rig");
    }
}
