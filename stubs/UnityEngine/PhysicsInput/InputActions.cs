// Input stand-in (UnityEngine.InputSystem): actions bound to keyboard/mouse paths, maps, assets and PlayerInput. A plain stand-in, not the input system.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    /// <summary>
    /// Fires started and performed when its bound controls become actuated, performed again when a
    /// value action's value changes, and canceled when they go back to rest. A "2DVector" composite
    /// reads its Up/Down/Left/Right parts as a Vector2.
    /// </summary>
    public class InputAction
    {
        readonly List<InputBinding> list = new List<InputBinding>();
        bool down, pressedNow, releasedNow;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public event Action<CallbackContext> started, performed, canceled;
        public string name { get; }
        readonly InputActionType type;
        public IReadOnlyList<InputBinding> bindings => list;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public InputControl activeControl { get; private set; }
        public bool triggered { get; private set; }
        public IReadOnlyList<InputControl> controls =>
            list.Where(b => !b.isComposite).Select(b => InputSystem.FindControl(b.effectivePath)).Where(c => c != null).ToList();

        public void AddBinding(string path, string groups = null) => list.Add(new InputBinding { path = path, groups = groups });

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            list.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public struct CompositeSyntax
        {
            readonly InputAction owner;
            internal CompositeSyntax(InputAction owner) => this.owner = owner;

            public CompositeSyntax With(string name, string binding, string groups = null)
            {
                owner.list.Add(new InputBinding { name = name, path = binding, groups = groups, isPartOfComposite = true });
                return this;
            }
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            InputSystem.enabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            if (down) Release(null);
            enabled = false;
            phase = InputActionPhase.Disabled;
            InputSystem.enabledActions.Remove(this);
        }

        public bool IsPressed() => enabled && Magnitude(Value()) >= 0.5f;
        public bool WasPressedThisFrame() => pressedNow;
        public bool WasReleasedThisFrame() => releasedNow;
        public T ReadValue<T>() where T : struct => Convert<T>(Value());

        internal void ControlChanged(InputControl c)
        {
            if (!list.Any(b => !b.isComposite && InputSystem.FindControl(b.effectivePath) == c)) return;
            object v = Value();
            // Button actions here fire started and performed together once the 0.5 threshold is
            // reached, whereas in the Input System a button starts on any actuation and is
            // performed only at its press point.
            bool now = Magnitude(v) >= (type == InputActionType.Button ? 0.5f : 1e-4f);
            if (now) activeControl = c;
            // Pass-through actions take the same started, performed and canceled path as value
            // actions here, whereas the Input System sends them performed only.
            if (now && !down)
            {
                down = pressedNow = triggered = true;
                Fire(started, InputActionPhase.Started, c);
                Fire(performed, InputActionPhase.Performed, c);
            }
            else if (now && type != InputActionType.Button)
            {
                triggered = true;
                Fire(performed, InputActionPhase.Performed, c);
            }
            else if (!now && down) Release(c);
        }

        void Release(InputControl c)
        {
            down = false;
            releasedNow = true;
            Fire(canceled, InputActionPhase.Canceled, c);
            phase = InputActionPhase.Waiting;
        }

        internal void EndFrame() => pressedNow = releasedNow = triggered = false;

        void Fire(Action<CallbackContext> e, InputActionPhase p, InputControl c)
        {
            phase = p;
            e?.Invoke(new CallbackContext(this, c, p));
        }

        /// <summary>The strongest value among the bindings: a float per control, a Vector2 per composite.</summary>
        object Value()
        {
            object best = 0f;
            float bestMag = -1f;
            for (int i = 0; i < list.Count; i++)
            {
                object v;
                if (list[i].isComposite)
                {
                    Vector2 sum = Vector2.zero;
                    for (; i + 1 < list.Count && list[i + 1].isPartOfComposite; i++)
                        sum += Direction(list[i + 1].name) * Convert<float>(InputSystem.FindControl(list[i + 1].effectivePath)?.Value ?? 0f);
                    v = sum.magnitude > 1f ? sum.normalized : sum;
                }
                else if (list[i].isPartOfComposite || (v = InputSystem.FindControl(list[i].effectivePath)?.Value) == null) continue;
                if (Magnitude(v) > bestMag) { best = v; bestMag = Magnitude(v); }
            }
            return best;
        }

        static Vector2 Direction(string part) => (part ?? "").ToLowerInvariant() switch
        {
            "up" => new Vector2(0f, 1f), "down" => new Vector2(0f, -1f), "left" => new Vector2(-1f, 0f), "right" => new Vector2(1f, 0f), _ => Vector2.zero
        };

        static float Magnitude(object v) => v is Vector2 w ? w.magnitude : v is float f ? Math.Abs(f) : 0f;

        /// <summary>
        /// An unsupported type gives default here, so reading a Vector2 from a float binding yields
        /// zero, where the Input System throws InvalidOperationException.
        /// </summary>
        static T Convert<T>(object v) where T : struct =>
            v is T t ? t : typeof(T) == typeof(float) ? (T)(object)Magnitude(v) : typeof(T) == typeof(bool) ? (T)(object)(Magnitude(v) >= 0.5f) : default;

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                this.action = action;
                this.control = control;
                this.phase = phase;
            }

            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; }
            public T ReadValue<T>() where T : struct => action != null ? action.ReadValue<T>() : default;
            public bool ReadValueAsButton() => action != null && action.IsPressed();
        }
    }

    public sealed class InputActionMap
    {
        readonly List<InputAction> list = new List<InputAction>();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        bool enabled;

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            var a = new InputAction(name, type, binding);
            list.Add(a);
            // Adding to an enabled map enables the new action here, whereas the Input System
            // refuses to add actions to an enabled map and throws.
            if (enabled) a.Enable();
            return a;
        }

        /// <summary>
        /// Matches names only, ignoring case, so an action ID, which the Input System also accepts,
        /// is never found here.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            list.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException("No action " + actionNameOrId) : null);

        public void Enable() { enabled = true; list.ForEach(a => a.Enable()); }
        public void Disable() { enabled = false; list.ForEach(a => a.Disable()); }
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new List<InputActionMap>();

        public InputActionMap AddActionMap(string name)
        {
            var m = new InputActionMap(name);
            maps.Add(m);
            return m;
        }

        InputActionMap FindActionMap(string name) => maps.FirstOrDefault(m => string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>By action name, or "Map/Action".</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // A null name throws NullReferenceException here, where the Input System throws
            // ArgumentNullException.
            int slash = actionNameOrId.IndexOf('/');
            InputAction a = slash >= 0 ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(x => x != null);
            return a ?? (throwIfNotFound ? throw new ArgumentException("No action " + actionNameOrId) : null);
        }

        public void Enable() => maps.ForEach(m => m.Enable());
        public void Disable() => maps.ForEach(m => m.Disable());
    }

    /// <summary>Holds the player's action asset and keeps it enabled while the component is.</summary>
    public class PlayerInput : MonoBehaviour
    {
        InputActionAsset asset;

        public InputActionAsset actions
        {
            get => asset;
            set { asset = value; if (isActiveAndEnabled) value?.Enable(); }
        }

        /// <summary>
        /// Enables every map of the asset, whereas the real PlayerInput, given a default action
        /// map, enables only that map.
        /// </summary>
        void OnEnable() => asset?.Enable();
        void OnDisable() => asset?.Disable();
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>The binding's control as shown to players, e.g. "B", "[", "LMB"; composites join their parts with "/".</summary>
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            IReadOnlyList<InputBinding> b = action.bindings;
            // An out-of-range index yields an empty string here, where the Input System throws
            // ArgumentOutOfRangeException.
            if (bindingIndex < 0 || bindingIndex >= b.Count) return "";
            if (!b[bindingIndex].isComposite) return Display(b[bindingIndex].effectivePath);
            var parts = new List<string>();
            for (int i = bindingIndex + 1; i < b.Count && b[i].isPartOfComposite; i++) parts.Add(Display(b[i].effectivePath));
            return string.Join("/", parts);
        }

        static string Display(string path)
        {
            InputControl c = InputSystem.FindControl(path);
            return c != null ? c.shortDisplayName ?? c.displayName : path == null ? "" : path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}
