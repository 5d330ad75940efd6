/*
 * Binds the controller and editor options to the BepInEx config file, each exposed as a live
 * ConfigEntry that is read where it is used, and detects the gamepad shortcut that toggles the
 * editor.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace EmotePersonalityOverhaul;

// Controller and editor settings, kept in the BepInEx config file.
internal sealed class EditorControls {
    internal readonly ConfigEntry<bool> Enabled, RequireModifier, Sounds, FullBody;
    internal readonly ConfigEntry<GamepadButton> Open, Modifier, Confirm, Back, Compare;
    internal readonly ConfigEntry<float> Rotation;
    internal EditorControls(ConfigFile file) {
        Enabled = file.Bind("Controller", "Enabled", true,
            "Enable controller input in the passport editor.");
        Open = file.Bind("Controller", "OpenButton", GamepadButton.RightStick,
            "Click to open/close, with the modifier if enabled.");
        RequireModifier = file.Bind("Controller", "RequireModifier", true,
            "Require the modifier to open/close using the gamepad shortcut.");
        Modifier = file.Bind("Controller", "Modifier", GamepadButton.LeftTrigger,
            "Hold this before pressing OpenButton.");
        Confirm = file.Bind("Controller", "Confirm", GamepadButton.South,
            "Activate the focused control.");
        Back = file.Bind("Controller", "Back", GamepadButton.East,
            "Return to the previous page or close.");
        Compare = file.Bind("Controller", "Compare", GamepadButton.West,
            "Hold to compare your normal passport appearance.");
        // The acceptable range keeps the speed between 20 and 360 degrees per second.
        Rotation = file.Bind("Controller", "RotationSpeed", 110f,
            new ConfigDescription("Degrees per second on the right stick.", new AcceptableValueRange<float>(20, 360)));
        FullBody = file.Bind("Editor", "FullBodyPreview", false,
            "Remember full-body framing until you switch the camera back.");
        Sounds = file.Bind("Editor", "MenuSounds", true,
            "Play the native button click when making a selection.");
    }

    /// <summary>
    /// Null both when controller input is disabled and when no gamepad is connected, so callers
    /// treat the two alike.
    /// </summary>
    internal Gamepad Pad => Enabled.Value ? Gamepad.current : null;
    /// <summary>
    /// True only on the frame the open button goes down, with the modifier already held when
    /// required; by default the left trigger must be down as the right stick is clicked.
    /// </summary>
    internal bool Toggle() {
        Gamepad pad = Pad;
        return pad != null && pad[Open.Value].wasPressedThisFrame
            && (!RequireModifier.Value || pad[Modifier.Value].isPressed);
    }
}
