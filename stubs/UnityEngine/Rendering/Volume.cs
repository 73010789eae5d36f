// Stand-in for the Unity render pipeline package (not Unity's code): post-processing volumes and
// their parameters, held as set; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's ShadowCastingMode also has TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public class Volume : MonoBehaviour
    {
        internal Volume()
        {
        }

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        internal readonly List<VolumeComponent> components = new List<VolumeComponent>();

        internal VolumeProfile()
        {
        }

        /// <summary>
        /// Adding a type already in the profile just appends another instance here, while Unity
        /// throws InvalidOperationException for a duplicate.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T c = CreateInstance<T>();
            c.SetAllOverrides(overrides);
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        internal VolumeComponent()
        {
        }

        internal void SetAllOverrides(bool state)
        {
            foreach (System.Reflection.FieldInfo f in GetType().GetFields())
                if (f.GetValue(this) is VolumeParameter p) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        internal bool overrideState;

        internal VolumeParameter()
        {
        }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        internal T value;

        internal VolumeParameter(T value)
        {
            this.value = value;
        }

        /// <summary>Sets the value and marks it as overridden.</summary>
        public virtual void Override(T x)
        {
            overrideState = true;
            value = Clamp(x);
        }

        internal virtual T Clamp(T x)
        {
            return x;
        }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        internal readonly float min, max;

        internal ClampedFloatParameter(float value, float min, float max) : base(value)
        {
            this.min = min;
            this.max = max;
        }

        internal override float Clamp(float x)
        {
            return Math.Max(min, Math.Min(max, x));
        }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        internal readonly float min;

        internal MinFloatParameter(float value, float min) : base(value)
        {
            this.min = min;
        }

        internal override float Clamp(float x)
        {
            return Math.Max(min, x);
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        internal BoolParameter(bool value) : base(value)
        {
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        internal ColorParameter(Color value) : base(value)
        {
        }
    }
}
