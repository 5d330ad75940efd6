// The host's part and no more: the stand-in scene, the plug-in loaded as BepInEx loads it, and
// frames at 60 a second while commands come in on standard input, one a line.
using System;
using System.Globalization;
using Photon.Pun;
using StandIns;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

// Builds the scene, optionally loads the PeakGeneralImprovements plug-in with an emote loop mode
// taken from the command line, then loads the EmotePersonalityOverhaul plug-in and runs one frame.
// Each line of standard input is one command that presses input, changes the scout, the passport,
// the player data or the room, or prints the scene. Every accepted command is followed by one more
// frame, while blank, unknown or malformed lines run none. When input ends, the plug-in's object
// is destroyed.
StandInScene scene = StandInScene.Build();
Application.version = "stand-in";
// The mode is used only when --pgi has a word after it, matched case-insensitively; a word that
// names no mode throws outside the command loop and ends the program.
int pgi = Array.IndexOf(args, "--pgi");
if (pgi >= 0 && pgi + 1 < args.Length)
{
    scene.Load<PeakGeneralImprovements.Plugin>();
    PeakGeneralImprovements.Plugin.EmoteLoopMode.Value = Enum.Parse<PeakGeneralImprovements.EmoteLoopMode>(args[pgi + 1], true);
}
var plugin = scene.Load<EmotePersonalityOverhaul.Plugin>();
scene.Frame();

// Invariant culture, so 0.5 reads the same whatever the machine's locale.
float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "key": scene.Key(Enum.Parse<Key>(w[1], true)); break;
            case "hold": scene.Keyboard[Enum.Parse<Key>(w[1], true)].isPressed = true; break;
            case "release": scene.Keyboard[Enum.Parse<Key>(w[1], true)].isPressed = false; break;
            case "pad": scene.PadButton(Enum.Parse<GamepadButton>(w[1], true)); break;
            case "padhold": scene.Pad[Enum.Parse<GamepadButton>(w[1], true)].isPressed = true; break;
            case "padrelease": scene.Pad[Enum.Parse<GamepadButton>(w[1], true)].isPressed = false; break;
            // Any side word other than left moves the right stick.
            case "stick": (w[1] == "left" ? scene.Pad.leftStick : scene.Pad.rightStick).Set(new Vector2(F(w[2]), F(w[3]))); break;
            case "click": scene.Click(F(w[1]), F(w[2])); break;
            case "drag": scene.Drag(F(w[1]), F(w[2]), F(w[3]), F(w[4])); break;
            case "emote": scene.Scout.refs.animations.PlayEmote(w[1]); break;
            case "stop": scene.Scout.refs.animations.EndEmote(); break;
            case "faint": scene.Scout.data.fullyConscious = false; break;
            case "wake": scene.Scout.data.fullyConscious = true; break;
            case "passport":
                if (scene.Passport.isOpen) scene.Passport.Close(); else scene.Passport.Open();
                GUIManager.instance.UpdateWindowStatus();
                break;
            case "save":
                scene.Players.SetPlayerData(PhotonNetwork.LocalPlayer, scene.Players.GetPlayerData(PhotonNetwork.LocalPlayer));
                break;
            case "join": scene.Join(int.Parse(w[1], CultureInfo.InvariantCulture)); break;
            // The name is the unscaled time rounded to whole seconds, so 12.4 s gives Scene 12,
            // and two changes within the same second reuse a name.
            case "scene": scene.ChangeScene("Scene " + Time.unscaledTime.ToString("0", CultureInfo.InvariantCulture)); break;
            case "wait": scene.Wait(F(w[1])); break;
            case "show": Console.Write(scene.Describe()); break;
            default: Console.WriteLine("Unknown command: " + w[0]); continue;
        }
    }
    catch (Exception error) when (error is FormatException or ArgumentException or IndexOutOfRangeException)
    {
        // A missing word gives IndexOutOfRangeException, a bad number FormatException and an
        // unknown key or button name ArgumentException; such a line runs no frame, while other
        // exceptions end the program.
        Console.WriteLine("Bad command: " + line);
        continue;
    }
    // Commands that run frames of their own get this one on top, so key runs three frames in all.
    scene.Frame();
}
// The game unloads its plug-ins on quit.
UnityEngine.Object.Destroy(plugin.gameObject);
