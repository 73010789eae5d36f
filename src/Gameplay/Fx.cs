using System.Collections.Generic;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// The whole particle budget in one script. Shards are pooled mesh objects, so total work stays capped;
    /// the screen shake and floating text live here too. Shards move on scaled time; shake and floating
    /// text run on real time.
    /// </summary>
    public class Fx : MonoBehaviour
    {
        /// <summary>
        /// One pooled shard: alive marks it as in flight, and life counts down from maxLife to
        /// zero, when the object is hidden again.
        /// </summary>
        private sealed class Shard { public Transform t; public Vector2 vel; public float life, maxLife, spin, length; public bool alive; }
        private sealed class Floater { public Transform t; public TextMesh tm; public MeshRenderer mr; public float life, maxLife, rise; public Color color; public float size; public bool alive, scaled; }

        public static Fx Instance { get; private set; }

        /// <summary>
        /// Fixed pool sizes: a burst that needs more shards than are free takes over the oldest
        /// ones, even those still in flight.
        /// </summary>
        private const int RedShards = 160, GoldShards = 48;
        private const int MaxBurstsPerFrame = 10;
        private readonly List<Shard> red = new List<Shard>(RedShards), gold = new List<Shard>(GoldShards);
        private int redNext, goldNext, lastFrame, burstsThisFrame;

        private void Awake()
        {
            Instance = this;
            for (var i = 0; i < RedShards; i++) red.Add(Make(Tint.Danger));
            // Gold reads as "something was taken": a flash of value going somewhere.
            for (var i = 0; i < GoldShards; i++) gold.Add(Make(Tint.Reward));
        }

        private void OnDestroy()
        {
            // Clear the static only if it still points here, so a newer instance is not unset.
            if (Instance == this) Instance = null;
            // The screen shake moves the shared camera: put it back.
            if (cam != null) cam.transform.position = camHome;
        }

        /// <summary>One static mesh, tinted; scaled every frame to (thickness, length * life).</summary>
        private Shard Make(Tint tint)
        {
            // Sorting order 5 draws shards below the floating text at 8.
            var r = Shapes.CreateObject("Shard", Shapes.Barrel(), tint, 5, transform);
            r.gameObject.SetActive(false);
            return new Shard { t = r.transform };
        }

        public static void Burst(Vector2 pos, int count, bool goldColor, float speed = 3.2f)
        {
            if (Instance == null) return;
            Instance.DoBurst(pos, count, goldColor, speed);
        }

        private void DoBurst(Vector2 pos, int count, bool goldColor, float speed)
        {
            // The first burst of a new frame resets the per-frame counter.
            if (Time.frameCount != lastFrame) { lastFrame = Time.frameCount; burstsThisFrame = 0; }
            // Many kills can land in the same frame; cap the per-frame red burst count so shard churn
            // stays flat. Gold bursts always get through.
            if (++burstsThisFrame > MaxBurstsPerFrame && !goldColor) return;
            var pool = goldColor ? gold : red;
            var baseA = Random.value * Mathf.PI * 2f;
            for (var k = 0; k < count; k++)
            {
                // Round-robin index: with 160 red shards, the 161st shard taken wraps back to slot
                // 0.
                var nx = goldColor ? goldNext++ % pool.Count : redNext++ % pool.Count;   // reuse evicts oldest
                var s = pool[nx];
                // Shards are spread evenly around a random start angle, jittered by ±0.25 rad:
                // count 8 gives 45° spacing. A count of 0 skips the loop.
                var a = baseA + k * Mathf.PI * 2f / count + Random.Range(-0.25f, 0.25f);
                float speedK = speed * Random.Range(0.6f, 1.2f);
                s.vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * speedK;
                // Red lives 0.28–0.45 s; gold lives 1.5× longer, 0.42–0.675 s.
                s.maxLife = s.life = Random.Range(0.28f, 0.45f) * (goldColor ? 1.5f : 1f);
                s.length = goldColor ? 0.55f : 0.3f;
                // The shard's long axis is local +y, so subtracting 90° points it along its travel
                // angle.
                s.spin = a * Mathf.Rad2Deg - 90f;
                s.t.position = pos;
                s.t.rotation = Quaternion.Euler(0f, 0f, s.spin);
                s.t.localScale = new Vector3(goldColor ? 0.09f : 0.06f, s.length, 1f);
                s.alive = true;
                s.t.gameObject.SetActive(true);
            }
        }

        // ------------------------------------------------------------------
        // Shake: one camera, owned here so weapons can't fight over it.
        // ------------------------------------------------------------------
        private float shake;
        private Camera cam;
        private Vector3 camHome;

        public static void Shake(float amount)
        {
            // With shake turned off in settings, calls are ignored entirely.
            if (Instance != null && Core.GameSettings.Shake)
                Instance.shake = Mathf.Max(Instance.shake, Mathf.Min(amount, 0.35f));   // capped: never nauseating
        }

        private void Step(List<Shard> pool, float dt)
        {
            for (var i = 0; i < pool.Count; i++)
            {
                var s = pool[i];
                if (!s.alive) continue;
                s.life -= dt;
                if (s.life <= 0f) { s.alive = false; s.t.gameObject.SetActive(false); continue; }
                s.t.position += (Vector3)(s.vel * dt);
                // Frame-rate independent damping: after 0.25 s the speed is e^-1, about 37% of the
                // start.
                s.vel *= Mathf.Exp(-4f * dt);
                // k runs from 1 to 0, so the shard shrinks to zero length as it dies.
                var k = s.life / s.maxLife;
                var sc = s.t.localScale;
                s.t.localScale = new Vector3(sc.x, s.length * k, 1f);
            }
        }

        private void LateUpdate()
        {
            // The camera is looked up lazily in case it does not exist yet. camHome must match the
            // position GameBootstrap gives the camera.
            if (cam == null) { cam = Camera.main; if (cam == null) return; camHome = new Vector3(0f, 0f, -10f); }
            // Below 0.002 the shake stops: the camera snaps home once and shake is zeroed, so it
            // is not moved again.
            if (shake > 0.002f)
            {
                var o = Random.insideUnitCircle * shake;
                cam.transform.position = camHome + new Vector3(o.x, o.y, 0f);
                shake *= Mathf.Exp(-9f * Time.unscaledDeltaTime);   // decays on real time: shakes visibly in slow-mo
            }
            else if (shake > 0f)
            {
                shake = 0f;
                cam.transform.position = camHome;
            }
        }

        // ------------------------------------------------------------------
        // Floating text: "+$", rank reveals, crit callouts. Rising mesh glyphs.
        // ------------------------------------------------------------------
        private const int FloaterCount = 40;
        private readonly List<Floater> floaters = new List<Floater>(FloaterCount);
        private int floaterNext, floatersThisFrame, floaterFrame;

        private Floater MakeFloater()
        {
            var go = new GameObject("Floater", typeof(TextMesh)); go.transform.SetParent(transform, false);
            var tm = go.GetComponent<TextMesh>(); tm.font = UI.UiKit.Font; tm.fontSize = 64;
            tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            var mr = go.GetComponent<MeshRenderer>();
            // A TextMesh renders through its font's material.
            mr.sharedMaterial = tm.font.material;
            mr.sortingOrder = 8;
            go.SetActive(false);
            return new Floater { t = go.transform, tm = tm, mr = mr };
        }

        /// <summary>scaledDuration: the floater ages on game time instead of real time.</summary>
        public static void Float(Vector2 pos, string text, Color color, bool big = false, bool scaledDuration = false)
        {
            if (Instance == null) return;
            Instance.DoFloat(pos, text, color, big, scaledDuration);
        }

        private void DoFloat(Vector2 pos, string text, Color color, bool big, bool scaled)
        {
            if (!big && Time.timeScale > 4.5f) return;     // megafast waves: skip the reward spam
            // Big floaters always show; the small ones are capped per frame so bulk kills don't clog the screen.
            if (Time.frameCount != floaterFrame) { floaterFrame = Time.frameCount; floatersThisFrame = 0; }
            if (++floatersThisFrame > 6 && !big) return;
            // Floaters are created on the first Float call rather than in Awake.
            if (floaters.Count == 0) for (var i = 0; i < FloaterCount; i++) floaters.Add(MakeFloater());
            var f = floaters[floaterNext++ % floaters.Count];
            f.tm.text = text; f.color = color;
            f.size = big ? 0.15f : 0.085f;
            f.tm.characterSize = f.size;
            f.maxLife = f.life = big ? 0.95f : 0.7f;
            f.rise = big ? 1.6f : 1.1f;
            f.t.position = new Vector3(pos.x + Random.Range(-0.15f, 0.15f), pos.y, 0f);
            f.alive = true; f.scaled = scaled; f.t.gameObject.SetActive(true);
        }

        private void StepFloaters(float realDt, float sim)
        {
            for (var i = 0; i < floaters.Count; i++)
            {
                var f = floaters[i];
                if (!f.alive) continue;
                float dt = f.scaled ? sim : realDt;
                f.life -= dt;
                if (f.life <= 0f) { f.alive = false; f.t.gameObject.SetActive(false); continue; }
                var k = f.life / f.maxLife;                 // 1 → 0
                // Rise speed scales with k, so the text slows as it fades. Total rise is rise ×
                // 1.6 × maxLife / 2: about 0.62 units small, 1.22 big.
                f.t.position += new Vector3(0f, f.rise * k * dt * 1.6f, 0f);
                var c = f.color; c.a = Mathf.Clamp01(k * 1.6f);   // full alpha until the last 5/8 of life
                f.tm.color = c;
                // Floaters start punchy: 1.25× → settle over the first 20% of life.
                float punch = 1f + 0.25f * Mathf.Clamp01((k - 0.8f) * 5f);
                f.t.localScale = new Vector3(punch, punch, 1f);
            }
        }

        // ------------------------------------------------------------------
        // Shards move on scaled time and freeze with the world; floating text
        // runs on real time unless it asked for game time.
        private void Update()
        {
            var sim = Time.deltaTime;
            // When time is stopped, shards are not stepped and stay frozen in place.
            if (sim > 0f) { Step(red, sim); Step(gold, sim); }
            StepFloaters(Time.unscaledDeltaTime, sim);
        }
    }
}
