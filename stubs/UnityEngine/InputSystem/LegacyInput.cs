// Stand-in for the Unity engine (not Unity's code): the legacy Input class, reading the same
// keyboard state as the Input System stand-in.
using System;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    // Each name is also a Key name; the game counts up from F5 (KeyCode.F5 + i), so F5..F8 stay in order.
    public enum KeyCode
    {
        H, K, P,
        F2, F3, F5, F6, F7, F8,
    }

    public static class Input
    {
        /// <summary>True in the frame the key of the same name went down.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            Key k;
            if (!Enum.IsDefined(typeof(KeyCode), key) || !Enum.TryParse(key.ToString(), out k)) return false;
            return Keyboard.current[k].wasPressedThisFrame;
        }
    }
}
