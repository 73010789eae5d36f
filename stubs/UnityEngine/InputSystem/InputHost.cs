// Stand-in for the Unity Input System package (not Unity's code): the device state, which the host
// player changes between frames and Engine.Frame applies at the start of the next one.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        /// <summary>Replaces the whole state of the device at the next frame (keyboard states only).</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device is Keyboard && state is KeyboardState keyboardState)
                InputHost.SetKeys(keyboardState.keys);
        }
    }

    internal static class InputHost
    {
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static Gamepad gamepad;

        // The state the next BeginFrame hands to the devices.
        private static readonly HashSet<Key> keysDown = new HashSet<Key>();
        private static readonly HashSet<string> padDown = new HashSet<string>();
        private static float scroll;
        private static bool mouseDown;

        // Keys put down by Press at the last BeginFrame; they go up at the next one.
        private static readonly List<Key> tapped = new List<Key>();

        // Changes asked for since the last frame, applied in order by BeginFrame.
        private static readonly List<Action> queued = new List<Action>();

        /// <summary>Back to a fresh keyboard and mouse, no gamepad, nothing queued.</summary>
        internal static void Reset()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
            gamepad = null;
            keysDown.Clear();
            padDown.Clear();
            tapped.Clear();
            queued.Clear();
            scroll = 0f;
            mouseDown = false;
            EventSystems.EventSystem.ResetAll();
            EventSystems.PointerHost.Reset();
        }

        /// <summary>Starts a frame: the last state becomes the previous one and the queued changes apply.</summary>
        internal static void BeginFrame()
        {
            // One-frame inputs from the last frame end now.
            foreach (Key k in tapped) keysDown.Remove(k);
            tapped.Clear();
            padDown.Clear();
            scroll = 0f;
            mouseDown = false;

            Action[] ops = queued.ToArray();
            queued.Clear();
            foreach (Action op in ops) op();

            keyboard.Apply(keysDown);
            mouse.Apply(scroll, mouseDown);
            if (gamepad != null) gamepad.Apply(padDown);
        }

        /// <summary>The key is down next frame and up the frame after.</summary>
        internal static void Press(Key key)
        {
            queued.Add(() => { keysDown.Add(key); tapped.Add(key); });
        }

        /// <summary>The key is down from next frame until Release.</summary>
        internal static void Hold(Key key)
        {
            queued.Add(() => { keysDown.Add(key); tapped.Remove(key); });
        }

        internal static void Release(Key key)
        {
            queued.Add(() => { keysDown.Remove(key); tapped.Remove(key); });
        }

        /// <summary>
        /// A gamepad control ("buttonSouth", "start", "dpad/up", ...) is down next frame and up the
        /// frame after. The first use connects the gamepad.
        /// </summary>
        internal static void Pad(string control)
        {
            var pad = gamepad ?? new Gamepad();
            if (pad.Find(control) == null) throw new ArgumentException("Unknown gamepad control: " + control);
            gamepad = pad;
            queued.Add(() => padDown.Add(control));
        }

        /// <summary>Mouse.current.scroll.y reads dy for one frame.</summary>
        internal static void Scroll(float dy)
        {
            queued.Add(() => scroll += dy);
        }

        // The left mouse button goes down for one frame (a click from PointerHost).
        internal static void MouseClick()
        {
            queued.Add(() => mouseDown = true);
        }

        // The keyboard holds exactly these keys from next frame (InputSystem.QueueStateEvent).
        internal static void SetKeys(Key[] keys)
        {
            Key[] copy = keys == null ? new Key[0] : (Key[])keys.Clone();
            queued.Add(() =>
            {
                keysDown.Clear();
                tapped.Clear();
                foreach (Key k in copy) keysDown.Add(k);
            });
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo
    {
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        internal readonly Key[] keys;

        public KeyboardState(params Key[] pressedKeys)
        {
            keys = pressedKeys;
        }
    }
}
