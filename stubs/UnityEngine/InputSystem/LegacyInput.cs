// Stand-in for the Unity engine (not Unity's code): the legacy Input class, reading the same
// keyboard state as the Input System stand-in.
using System;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        Backspace,
        Tab,
        Return,
        Escape,
        Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow,
        DownArrow,
        RightArrow,
        LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            string name = key.ToString();
            if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
            else if (key == KeyCode.Return) name = "Enter";
            Key k;
            if (key == KeyCode.None || !Enum.TryParse(name, out k)) return false;
            return Keyboard.current[k].wasPressedThisFrame;
        }
    }
}
