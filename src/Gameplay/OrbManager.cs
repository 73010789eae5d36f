/*
 * A singleton that moves pooled orbs straight at the base on each simulation step and damages the
 * base when an orb touches it. Launch is the static entry point: Spawn either reuses a pooled orb
 * or builds a new one. Tick is subscribed to SimClock.Step only while the manager is enabled. It
 * moves every live orb at a constant speed and sends it back to the pool on contact. ClearAll
 * sends every live orb back to the pool.
 */
using System.Collections.Generic;
using Perimetro.Audio;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Pink orbs flying at the base; contact damages the base by a fixed 4% of its max HP.
    /// </summary>
    public class OrbManager : MonoBehaviour
    {
        public const float Speed = 1.4f;
        public const float Size = 0.55f;
        public const float DamagePct = 0.04f;        // 4% of the base's max HP per hit
        public static readonly Color OrbColor = new Color(1f, 0.45f, 0.8f, 1f); // pink

        public static OrbManager Instance { get; private set; }

        private sealed class Orb
        {
            public GameObject go;
            public Transform t;
            public float phase;
        }

        private readonly List<Orb> live = new List<Orb>();
        private readonly Stack<Orb> pool = new Stack<Orb>();

        private void Awake() { Instance = this; }
        private void OnEnable() { SimClock.Step += Tick; }
        private void OnDisable() { SimClock.Step -= Tick; }

        /// <summary>
        /// This does nothing if no instance has woken up yet.
        /// </summary>
        public static void Launch(Vector2 from) { if (Instance != null) Instance.Spawn(from); }

        private void Spawn(Vector2 from)
        {
            Orb o = pool.Count > 0 ? pool.Pop() : Create();
            o.go.SetActive(true);
            o.t.position = new Vector3(from.x, from.y, 0f);
            // A random phase from 0 to about 2π keeps the orbs from pulsing in step.
            o.phase = Random.value * 6.28f;
            live.Add(o);
            Sfx.PlayGame(SfxId.MortarLaunch, 0.6f, true);
        }

        private Orb Create()
        {
            // Pink shell with a pale core.
            MeshRenderer m = Shapes.CreateObject("Orb", Shapes.Polygon(20), Tint.Danger, 9, transform);
            m.sharedMaterial = Shapes.AreaMaterial(OrbColor);
            MeshRenderer core = Shapes.CreateObject("OrbCore", Shapes.Polygon(14), Tint.Shape, 10, m.transform);
            core.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.92f, 0.97f, 1f));
            core.transform.localScale = new Vector3(0.45f, 0.45f, 1f);
            return new Orb { go = m.gameObject, t = m.transform };
        }

        private void Tick(float dt)
        {
            BaseController bc = BaseController.Instance;
            if (bc == null) return;
            Vector2 to = bc.transform.position;
            // The contact distance is the base contact radius plus 0.33, which is 0.6 of the orb
            // size.
            float hit = bc.ContactRadius + Size * 0.6f;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                // This skips stale indices if live shrinks by more than one during the loop, since
                // TakeDamage runs inside it.
                if (i >= live.Count) continue;
                Orb o = live[i];
                Vector2 p = o.t.position;
                Vector2 d = to - p;
                float dist = d.magnitude;
                if (dist <= hit)
                {
                    Release(o, i);
                    // 4% of the current max HP.
                    bc.TakeDamage(Economy.BaseHp * DamagePct, p);
                    continue;
                }
                // The orb moves Speed times dt along the unit direction to the base. The 0.001
                // floor prevents a division by zero.
                o.t.position = p + d / Mathf.Max(dist, 0.001f) * (Speed * dt);
                // The scale pulses up to 12% around Size, driven by Time.time.
                float k = Size * (1f + 0.12f * Mathf.Sin(Time.time * 8f + o.phase));
                o.t.localScale = new Vector3(k, k, 1f);
            }
        }

        private void Release(Orb o, int index)
        {
            o.go.SetActive(false);
            // RemoveAt shifts the later entries down, which is safe here because every caller
            // walks live backwards.
            live.RemoveAt(index);
            pool.Push(o);
        }

        public void ClearAll()
        {
            for (int i = live.Count - 1; i >= 0; i--) Release(live[i], i);
        }
    }
}
