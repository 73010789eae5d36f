using System;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // The one source of truth for how long a simulation step is during a match.
    // Each frame is split into equal steps no longer than MaxStep, so movement,
    // repair, homing and timers integrate the same way whatever the refresh rate.
    //
    // Runs early so the systems that advance from Step see this frame's step.
    [DefaultExecutionOrder(-100)]
    public class SimClock : MonoBehaviour
    {
        // 1/20 s. A frame longer than this is split into several steps.
        public const float MaxStep = 0.05f;

        // After this many steps the remainder is folded into the steps taken
        // instead of adding more. Without the cap, one long stall would be
        // chased with an unbounded burst of catch-up steps (a death spiral).
        const int MaxStepsPerFrame = 12;

        public static event Action<float> Step;

        // true only on the first step of the frame, so systems that act once per
        // real frame can keep doing so.
        public static bool FirstStep { get; private set; }

        void Update()
        {
            float frame = Time.deltaTime;
            // A 0.12 s frame gives ceil(2.4) = 3 steps of 0.04. A 1 s frame wants 20 steps, is
            // held to 12, and each step becomes about 0.083, longer than MaxStep. A zero-length
            // frame still runs one step of 0.
            int steps = Mathf.Clamp(Mathf.CeilToInt(frame / MaxStep), 1, MaxStepsPerFrame);
            float each = frame / steps;
            for (int i = 0; i < steps; i++)
            {
                FirstStep = i == 0;
                Step?.Invoke(each);
            }
        }

        /// <summary>
        /// The event is static and outlives this object. Clearing it stops handlers and their
        /// targets from being kept alive and called after the clock is gone.
        /// </summary>
        void OnDestroy() => Step = null;
    }
}
