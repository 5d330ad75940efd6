// Stand-in for Unity's Input System, written for this project from what its code calls. The host
// sets each control's state between frames and calls InputSystem.Update after each frame, so
// "this frame" means since the last Update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Escape, LeftShift, RightShift, LeftArrow, RightArrow, UpArrow, DownArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice
    {
        internal readonly List<ButtonControl> buttons = new();
        internal ButtonControl Button(string name) { var b = new ButtonControl(name); buttons.Add(b); return b; }
    }

    public sealed class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new();
        public static Keyboard current { get; internal set; }
        public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = Add(key);
        private KeyControl Add(Key key) { var k = new KeyControl(key.ToString()); buttons.Add(k); return k; }
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; internal set; }
        public readonly Vector2Control position = new(), delta = new();
        public readonly ButtonControl leftButton;
        public Mouse() { leftButton = Button("LMB"); }
    }

    public sealed class Gamepad : InputDevice
    {
        private readonly Dictionary<GamepadButton, ButtonControl> map = new();
        public static Gamepad current { get; internal set; }
        public readonly Vector2Control leftStick = new(), rightStick = new();

        public Gamepad()
        {
            foreach (GamepadButton b in Enum.GetValues(typeof(GamepadButton)))
                map[b] = Button(b switch
                {
                    GamepadButton.South => "A", GamepadButton.East => "B", GamepadButton.West => "X",
                    GamepadButton.North => "Y", GamepadButton.LeftShoulder => "LB", GamepadButton.RightShoulder => "RB",
                    _ => b.ToString()
                });
        }

        public ButtonControl this[GamepadButton button] => map[button];
    }

    public static class InputSystem
    {
        private static readonly List<InputDevice> devices = new();

        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var device = new T();
            devices.Add(device);
            switch (device)
            {
                case Keyboard k: Keyboard.current = k; break;
                case Mouse m: Mouse.current = m; break;
                case Gamepad g: Gamepad.current = g; break;
            }
            return device;
        }

        // Ends the frame: each control's state becomes the one the next frame compares with.
        public static void Update()
        {
            foreach (InputDevice device in devices)
            {
                foreach (ButtonControl b in device.buttons) b.wasDown = b.isPressed;
                (device as Mouse)?.delta.Set(Vector2.zero);
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool wasDown;
        public ButtonControl(string shortDisplayName) { this.shortDisplayName = shortDisplayName; }
        public string shortDisplayName { get; }
        /// <summary>
        /// The public setter is not in Unity's read-only control. The host sets the state through
        /// it, and InputSystem.Update then makes that state the baseline for wasPressedThisFrame.
        /// </summary>
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame => isPressed && !wasDown;
        public bool wasReleasedThisFrame => !isPressed && wasDown;
    }

    public sealed class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }

    public sealed class Vector2Control
    {
        private Vector2 value;
        public Vector2 ReadValue() => value;
        /// <summary>
        /// Set is not in Unity's control. It holds the host's value until the next write, and for a
        /// mouse's delta until InputSystem.Update zeroes it.
        /// </summary>
        public void Set(Vector2 v) => value = v;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
        LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select, LeftTrigger, RightTrigger
    }
}
