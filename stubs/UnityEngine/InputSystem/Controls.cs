// Stand-in for the Unity Input System package (not Unity's code): controls that read the state the
// host player sets at the start of each frame (see InputHost).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputControl()
        {
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl()
        {
        }

        public abstract TValue ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        internal InputDevice()
        {
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;

        internal AxisControl()
        {
        }

        public override float ReadValue()
        {
            return value;
        }
    }

    public class ButtonControl : AxisControl
    {
        internal bool pressed;
        internal bool pressedThisFrame;

        internal ButtonControl()
        {
        }

        /// <summary>True while the button is down in this frame's state.</summary>
        public bool isPressed
        {
            get { return pressed; }
        }

        /// <summary>True when the button is down this frame and was up the frame before.</summary>
        public bool wasPressedThisFrame
        {
            get { return pressedThisFrame; }
        }

        // Takes this frame's state; the one held until now becomes last frame's.
        internal void Set(bool down)
        {
            pressedThisFrame = down && !pressed;
            pressed = down;
            value = down ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl()
        {
        }
    }

    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl()
        {
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly AxisControl xAxis = new AxisControl();
        private readonly AxisControl yAxis = new AxisControl();

        internal Vector2Control()
        {
        }

        public AxisControl x
        {
            get { return xAxis; }
        }

        public AxisControl y
        {
            get { return yAxis; }
        }

        public override Vector2 ReadValue()
        {
            return new Vector2(xAxis.value, yAxis.value);
        }

        internal void Set(float newX, float newY)
        {
            xAxis.value = newX;
            yAxis.value = newY;
        }
    }

    public class DpadControl : Vector2Control
    {
        private readonly ButtonControl upButton = new ButtonControl();
        private readonly ButtonControl downButton = new ButtonControl();
        private readonly ButtonControl leftButton = new ButtonControl();
        private readonly ButtonControl rightButton = new ButtonControl();

        internal DpadControl()
        {
        }

        public ButtonControl up
        {
            get { return upButton; }
        }

        public ButtonControl down
        {
            get { return downButton; }
        }

        public ButtonControl left
        {
            get { return leftButton; }
        }

        public ButtonControl right
        {
            get { return rightButton; }
        }

        // The vector follows the four buttons.
        internal void Sync()
        {
            Set((rightButton.pressed ? 1f : 0f) - (leftButton.pressed ? 1f : 0f),
                (upButton.pressed ? 1f : 0f) - (downButton.pressed ? 1f : 0f));
        }
    }

    /// <summary>A thumbstick. Nothing moves the sticks here, so they read zero.</summary>
    public class StickControl : Vector2Control
    {
        internal StickControl()
        {
        }
    }
}
