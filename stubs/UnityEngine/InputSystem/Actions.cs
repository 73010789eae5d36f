// Stand-in for the Unity Input System package (not Unity's code): an input action is a list of
// binding paths such as "<Keyboard>/w" or "<Gamepad>/dpad/up"; an override with an empty path
// turns one binding off.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        private readonly string pathValue;

        internal InputBinding(string path)
        {
            pathValue = path;
        }

        /// <summary>The binding's own path; an override does not change it.</summary>
        public string path
        {
            get { return pathValue; }
        }
    }

    public struct ReadOnlyArray<TValue>
    {
        private readonly TValue[] items;

        internal ReadOnlyArray(TValue[] items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items == null ? 0 : items.Length; }
        }

        public TValue this[int index]
        {
            get { return items[index]; }
        }
    }

    public class InputAction
    {
        private readonly InputBinding[] list;
        internal readonly string[] overrides;

        internal InputAction(params string[] paths)
        {
            list = new InputBinding[paths.Length];
            for (int i = 0; i < paths.Length; i++) list[i] = new InputBinding(paths[i]);
            overrides = new string[paths.Length];
        }

        public ReadOnlyArray<InputBinding> bindings
        {
            get { return new ReadOnlyArray<InputBinding>(list); }
        }

        // The path in use for binding i: its override if one is set, else its own path.
        internal string EffectivePath(int i)
        {
            return overrides[i] ?? list[i].path;
        }

        /// <summary>The control a binding path names, or null (no such control, or no gamepad).</summary>
        internal static ButtonControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            const string keyboardPrefix = "<Keyboard>/";
            const string gamepadPrefix = "<Gamepad>/";
            if (path.StartsWith(keyboardPrefix, StringComparison.Ordinal))
            {
                Key key;
                string name = path.Substring(keyboardPrefix.Length);
                return Enum.TryParse(name, true, out key) ? Keyboard.current[key] : null;
            }
            if (path.StartsWith(gamepadPrefix, StringComparison.Ordinal) && Gamepad.current != null)
                return Gamepad.current.Find(path.Substring(gamepadPrefix.Length));
            return null;
        }

        /// <summary>True when a binding still in use went down this frame.</summary>
        internal bool WasPressedThisFrame(out int binding)
        {
            for (int i = 0; i < list.Length; i++)
            {
                ButtonControl control = Resolve(EffectivePath(i));
                if (control != null && control.wasPressedThisFrame)
                {
                    binding = i;
                    return true;
                }
            }
            binding = -1;
            return false;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        private InputAction actionValue;

        internal InputActionReference()
        {
        }

        public InputAction action
        {
            get { return actionValue; }
        }

        internal static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.actionValue = action;
            return reference;
        }
    }

    public static class InputActionRebindingExtensions
    {
        /// <summary>Binding bindingIndex uses path instead of its own; "" turns it off.</summary>
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            action.overrides[bindingIndex] = path ?? "";
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            action.overrides[bindingIndex] = null;
        }
    }
}
