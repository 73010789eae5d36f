// Stand-in for the Unity Input System package (not Unity's code): the keyboard, gamepad and mouse,
// whose state the host player sets through InputHost.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This is only a subset of Unity's keys, numbered in declaration order from None = 0, so most
    /// values differ from Unity's Key enum; Keyboard indexes its controls by these values.
    /// </summary>
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Slash,
        Minus,
        Equals,
        RightBracket,
        A, B, D, E, G, H, K, M, N, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Escape,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        NumpadEnter,
        NumpadPlus,
        NumpadMinus,
        Numpad1,
        Numpad2,
        Numpad3,
        F2, F3, F5, F6, F7, F8,    // the legacy KeyCode keys (Input.GetKeyDown)
    }

    public class Keyboard : InputDevice
    {
        private static readonly int KeyCount = Enum.GetValues(typeof(Key)).Length;

        private readonly KeyControl[] keys = new KeyControl[KeyCount];
        private readonly AnyKeyControl any = new AnyKeyControl();

        internal Keyboard()
        {
            for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl();
        }

        /// <summary>The keyboard always exists here.</summary>
        public static Keyboard current
        {
            get { return InputHost.keyboard; }
        }

        public KeyControl this[Key key]
        {
            get { return keys[(int)key]; }
        }

        /// <summary>Pressed while any key is down; pressed this frame when some key went down.</summary>
        public AnyKeyControl anyKey
        {
            get { return any; }
        }

        /// <summary>
        /// Only these key properties exist; C, F, I, J, L and O have neither an enum value nor a
        /// property here, unlike Unity, which has one for every key.
        /// </summary>
        public KeyControl aKey { get { return this[Key.A]; } }
        public KeyControl bKey { get { return this[Key.B]; } }
        public KeyControl dKey { get { return this[Key.D]; } }
        public KeyControl eKey { get { return this[Key.E]; } }
        public KeyControl gKey { get { return this[Key.G]; } }
        public KeyControl pKey { get { return this[Key.P]; } }
        public KeyControl qKey { get { return this[Key.Q]; } }
        public KeyControl rKey { get { return this[Key.R]; } }
        public KeyControl sKey { get { return this[Key.S]; } }
        public KeyControl tKey { get { return this[Key.T]; } }
        public KeyControl uKey { get { return this[Key.U]; } }
        public KeyControl vKey { get { return this[Key.V]; } }
        public KeyControl wKey { get { return this[Key.W]; } }
        public KeyControl xKey { get { return this[Key.X]; } }
        public KeyControl yKey { get { return this[Key.Y]; } }
        public KeyControl digit1Key { get { return this[Key.Digit1]; } }
        public KeyControl digit2Key { get { return this[Key.Digit2]; } }
        public KeyControl digit3Key { get { return this[Key.Digit3]; } }
        public KeyControl numpad1Key { get { return this[Key.Numpad1]; } }
        public KeyControl numpad2Key { get { return this[Key.Numpad2]; } }
        public KeyControl numpad3Key { get { return this[Key.Numpad3]; } }
        public KeyControl numpadPlusKey { get { return this[Key.NumpadPlus]; } }
        public KeyControl numpadMinusKey { get { return this[Key.NumpadMinus]; } }
        public KeyControl numpadEnterKey { get { return this[Key.NumpadEnter]; } }
        public KeyControl spaceKey { get { return this[Key.Space]; } }
        public KeyControl enterKey { get { return this[Key.Enter]; } }
        public KeyControl escapeKey { get { return this[Key.Escape]; } }
        public KeyControl backspaceKey { get { return this[Key.Backspace]; } }
        public KeyControl tabKey { get { return this[Key.Tab]; } }
        public KeyControl upArrowKey { get { return this[Key.UpArrow]; } }
        public KeyControl downArrowKey { get { return this[Key.DownArrow]; } }
        public KeyControl leftArrowKey { get { return this[Key.LeftArrow]; } }
        public KeyControl rightArrowKey { get { return this[Key.RightArrow]; } }
        public KeyControl pageUpKey { get { return this[Key.PageUp]; } }
        public KeyControl pageDownKey { get { return this[Key.PageDown]; } }
        public KeyControl homeKey { get { return this[Key.Home]; } }
        public KeyControl endKey { get { return this[Key.End]; } }

        // Takes this frame's set of keys down.
        internal void Apply(HashSet<Key> down)
        {
            bool anyDown = false;
            bool anyNew = false;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].Set(down.Contains((Key)i));
                anyDown |= keys[i].pressed;
                anyNew |= keys[i].pressedThisFrame;
            }
            any.pressed = anyDown;
            any.pressedThisFrame = anyNew;
            any.value = anyDown ? 1f : 0f;
        }
    }

    public class Gamepad : InputDevice
    {
        private readonly ButtonControl south = new ButtonControl();
        private readonly ButtonControl east = new ButtonControl();
        private readonly ButtonControl west = new ButtonControl();
        private readonly ButtonControl north = new ButtonControl();
        private readonly ButtonControl leftShoulderButton = new ButtonControl();
        private readonly ButtonControl rightShoulderButton = new ButtonControl();
        private readonly ButtonControl leftTriggerButton = new ButtonControl();
        private readonly ButtonControl rightTriggerButton = new ButtonControl();
        private readonly ButtonControl start = new ButtonControl();
        private readonly ButtonControl select = new ButtonControl();
        private readonly ButtonControl rightStickPress = new ButtonControl();
        private readonly StickControl left = new StickControl();
        private readonly StickControl right = new StickControl();
        private readonly DpadControl pad = new DpadControl();
        private readonly Dictionary<string, ButtonControl> byName;

        internal Gamepad()
        {
            byName = new Dictionary<string, ButtonControl>
            {
                { "buttonSouth", south }, { "buttonEast", east }, { "buttonWest", west }, { "buttonNorth", north },
                { "leftShoulder", leftShoulderButton }, { "rightShoulder", rightShoulderButton },
                { "leftTrigger", leftTriggerButton }, { "rightTrigger", rightTriggerButton },
                { "start", start }, { "select", select }, { "rightStickPress", rightStickPress },
                { "dpad/up", pad.up }, { "dpad/down", pad.down }, { "dpad/left", pad.left }, { "dpad/right", pad.right },
            };
        }

        /// <summary>Null until the host first uses a pad control (InputHost.Pad).</summary>
        public static Gamepad current
        {
            get { return InputHost.gamepad; }
        }

        public ButtonControl buttonSouth { get { return south; } }
        public ButtonControl buttonEast { get { return east; } }
        public ButtonControl buttonWest { get { return west; } }
        public ButtonControl buttonNorth { get { return north; } }
        public ButtonControl leftShoulder { get { return leftShoulderButton; } }
        public ButtonControl rightShoulder { get { return rightShoulderButton; } }
        public ButtonControl leftTrigger { get { return leftTriggerButton; } }
        public ButtonControl rightTrigger { get { return rightTriggerButton; } }
        public ButtonControl startButton { get { return start; } }
        public ButtonControl selectButton { get { return select; } }
        /// <summary>
        /// The right stick press is the only stick button here; Unity's Gamepad also has
        /// leftStickButton.
        /// </summary>
        public ButtonControl rightStickButton { get { return rightStickPress; } }
        public StickControl leftStick { get { return left; } }
        public StickControl rightStick { get { return right; } }
        public DpadControl dpad { get { return pad; } }

        /// <summary>The button of that control name ("buttonSouth", "dpad/up", ...), or null.</summary>
        internal ButtonControl Find(string control)
        {
            ButtonControl b;
            return control != null && byName.TryGetValue(control, out b) ? b : null;
        }

        // Takes this frame's set of control names down.
        internal void Apply(HashSet<string> down)
        {
            foreach (KeyValuePair<string, ButtonControl> pair in byName) pair.Value.Set(down.Contains(pair.Key));
            pad.Sync();
        }
    }

    /// <summary>
    /// Only scroll, delta and the left and right buttons exist here; Unity's Mouse also has
    /// position, middleButton and more.
    /// </summary>
    public class Mouse : InputDevice
    {
        private readonly Vector2Control scrollControl = new Vector2Control();
        private readonly Vector2Control deltaControl = new Vector2Control();
        private readonly ButtonControl left = new ButtonControl();
        private readonly ButtonControl right = new ButtonControl();

        internal Mouse()
        {
        }

        public static Mouse current
        {
            get { return InputHost.mouse; }
        }

        public Vector2Control scroll { get { return scrollControl; } }

        /// <summary>Pointer movement; the pointer never moves here, so it reads zero.</summary>
        public Vector2Control delta { get { return deltaControl; } }

        public ButtonControl leftButton { get { return left; } }
        public ButtonControl rightButton { get { return right; } }

        internal void Apply(float scrollY, bool leftDown)
        {
            scrollControl.Set(0f, scrollY);
            left.Set(leftDown);
            // The right button is always released here, unlike Unity, where it follows the real
            // button.
            right.Set(false);
        }
    }
}
