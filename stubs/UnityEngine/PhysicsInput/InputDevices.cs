// Input stand-in (UnityEngine.InputSystem): keyboard and mouse that the host or a test presses; per-frame flags reset after each frame. A plain stand-in, not the input system.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds fewer keys than Unity's Key enum (no numpad or meta keys, for example), so the integer
    /// values stop matching Unity's after the Ctrl keys and integer casts don't line up.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>The stand-in's input hub: tells enabled actions about control changes and ends each frame.</summary>
    public static class InputSystem
    {
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();

        static InputSystem() => Engine.AfterFrame += EndFrame;
        internal static void Ensure() { }

        internal static void Changed(InputControl c)
        {
            foreach (InputAction a in enabledActions.ToArray()) a.ControlChanged(c);
        }

        static void EndFrame()
        {
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
            foreach (InputAction a in enabledActions.ToArray()) a.EndFrame();
        }

        /// <summary>The control at a path such as "&lt;Keyboard&gt;/b", "/Keyboard/b" or "&lt;Mouse&gt;/scroll/y"; null when unknown.</summary>
        internal static InputControl FindControl(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            string[] parts = path.Trim().Replace("<", "").Replace(">", "").TrimStart('/').Split('/', 2);
            string dev = parts[0].ToLowerInvariant();
            InputDevice d = dev == "keyboard" ? Keyboard.current : dev == "mouse" || dev == "pointer" ? Mouse.current : null;
            return d == null ? null : parts.Length > 1 ? d.Find(parts[1]) : d;
        }
    }

    public class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();

        internal InputControl(string name, string displayName, string shortDisplayName = null)
        {
            this.name = name;
            this.displayName = displayName;
            this.shortDisplayName = shortDisplayName;
        }

        public string name { get; }
        public string displayName { get; }
        internal readonly string shortDisplayName;
        internal InputControl parent;
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        /// <summary>Boxed float or Vector2.</summary>
        internal virtual object Value => 0f;

        internal T Add<T>(T child) where T : InputControl
        {
            child.parent = this;
            children.Add(child);
            return child;
        }

        internal InputControl Find(string subPath)
        {
            InputControl c = this;
            foreach (string part in subPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if ((c = c.children.FirstOrDefault(k => string.Equals(k.name, part, StringComparison.OrdinalIgnoreCase))) == null) return null;
            return c;
        }

        internal virtual void EndFrame() { foreach (InputControl c in children) c.EndFrame(); }
        public override string ToString() => path;
    }

    public class AxisControl : InputControl
    {
        internal float value;
        internal AxisControl(string name, string displayName, string shortName = null) : base(name, displayName, shortName) { }
        public float ReadValue() => value;
        internal override object Value => value;
    }

    public class ButtonControl : AxisControl
    {
        internal ButtonControl(string name, string displayName, string shortName = null) : base(name, displayName, shortName) { }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            if (isPressed == down) return;
            isPressed = down;
            value = down ? 1f : 0f;
            if (down) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
            InputSystem.Changed(this);
        }

        internal override void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl
    {
        static readonly Dictionary<Key, string> Signs = new Dictionary<Key, string>
        {
            [Key.Backquote] = "`", [Key.Quote] = "'", [Key.Semicolon] = ";", [Key.Comma] = ",", [Key.Period] = ".", [Key.Slash] = "/",
            [Key.Backslash] = "\\", [Key.LeftBracket] = "[", [Key.RightBracket] = "]", [Key.Minus] = "-", [Key.Equals] = "=",
        };

        /// <summary>
        /// Digit keys are named "digit1" to "digit0" here, where Unity names them "1" to "0", so a
        /// binding such as "&lt;Keyboard&gt;/1" finds no control in this stub.
        /// </summary>
        internal KeyControl(Key key) : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), Label(key)) { }

        static string Label(Key k) => Signs.TryGetValue(k, out string s) ? s
            : k.ToString().StartsWith("Digit") ? k.ToString().Substring(5) : Regex.Replace(k.ToString(), "(?<=[a-z])(?=[A-Z0-9])", " ");
    }

    public class Vector2Control : InputControl
    {
        readonly AxisControl x, y;

        internal Vector2Control(string name, string displayName) : base(name, displayName)
        {
            x = Add(new AxisControl("x", "X"));
            y = Add(new AxisControl("y", "Y"));
        }

        public Vector2 ReadValue() => new Vector2(x.value, y.value);
        internal override object Value => ReadValue();

        internal void Set(Vector2 v)
        {
            if (v == ReadValue()) return;
            x.value = v.x;
            y.value = v.y;
            InputSystem.Changed(this);
            InputSystem.Changed(x);
            InputSystem.Changed(y);
        }
    }

    public class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(name, name) => InputSystem.Ensure();
    }

    public class Keyboard : InputDevice
    {
        static Keyboard instance;
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard() : base("Keyboard")
        {
            foreach (Key k in Enum.GetValues<Key>()) if (k != Key.None) keys[k] = Add(new KeyControl(k));
            anyKey = Add(new ButtonControl("anyKey", "Any Key"));
        }

        /// <summary>
        /// Never null here, because the keyboard is made on first use; in Unity, Keyboard.current
        /// is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current => instance ??= new Keyboard();
        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; }
        public KeyControl f8Key => this[Key.F8];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];

        /// <summary>Stand-in only: holds the key down (actions bound to it start and perform).</summary>
        public void Press(Key key)
        {
            this[key].Set(true);
            anyKey.Set(true);
        }

        /// <summary>Stand-in only: lets the key go (actions bound to it cancel).</summary>
        public void Release(Key key)
        {
            this[key].Set(false);
            anyKey.Set(keys.Values.Any(k => k.isPressed));
        }
    }

    public class Mouse : InputDevice
    {
        static Mouse instance;

        Mouse() : base("Mouse")
        {
            leftButton = Add(new ButtonControl("leftButton", "Left Button", "LMB"));
            rightButton = Add(new ButtonControl("rightButton", "Right Button", "RMB"));
            middleButton = Add(new ButtonControl("middleButton", "Middle Button", "MMB"));
            position = Add(new Vector2Control("position", "Position"));
            delta = Add(new Vector2Control("delta", "Delta"));
            scroll = Add(new Vector2Control("scroll", "Scroll"));
        }

        /// <summary>
        /// Never null here, unlike Unity, whose Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current => instance ??= new Mouse();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }

        ButtonControl Button(int button) => button == 0 ? leftButton : button == 1 ? rightButton : middleButton;

        /// <summary>Stand-in only: button 0 left, 1 right, 2 middle.</summary>
        public void Press(int button) => Button(button).Set(true);
        public void Release(int button) => Button(button).Set(false);

        /// <summary>Stand-in only: moves the pointer; delta holds the motion until the frame ends.</summary>
        public void Move(Vector2 motion)
        {
            delta.Set(delta.ReadValue() + motion);
            position.Set(position.ReadValue() + motion);
        }

        /// <summary>Stand-in only: scrolls the wheel (y) until the frame ends.</summary>
        public void Scroll(float amount) => scroll.Set(scroll.ReadValue() + new Vector2(0f, amount));

        internal override void EndFrame()
        {
            base.EndFrame();
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }
    }
}
