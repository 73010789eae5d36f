/*
 * A slot module that, once its cooldown runs out, picks the most crowded enemy position within the
 * shared range of the base, turns its barrel toward it and queues a shell that lands after a fixed
 * flight time. Each frame, Update first detonates every shell whose impact time has passed and
 * only then runs the cooldown and launch step. Each shell copies its damage, loot and radius when
 * it is launched, so changes to level or mods do not reach shells already in the air. A white ring
 * marks the landing spot during the flight, and each blast is drawn as a filled disc that fades
 * out.
 */
using System.Collections.Generic;
using Perimetro.Audio;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>Artillery: shells lob to the densest enemy spot within the shared range, AOE on landing.</summary>
    public class Mortar : SlotModule
    {
        public override ModuleType Type { get { return ModuleType.Mortar; } }
        /// <summary>
        /// The base cooldown is divided by the synergy rate times the mortar rate mod, which counts
        /// as 1 when there is no GameState. For example, a base of 3 with Syn.Rate 1.5 and
        /// MortarRate 2 gives 1 second between shells.
        /// </summary>
        public float Cooldown { get { return Economy.MortarCooldown / (Syn.Rate * (GameState.Instance != null ? GameState.Instance.Mods.MortarRate : 1f)); } }
        public float BlastRadius { get { return Economy.MortarBlastRadius(Level, GameState.Instance != null ? GameState.Instance.Mods.MortarRadius : 1f); } }

        /// <summary>
        /// A queued impact. Its values are fixed when the shell is fired.
        /// </summary>
        private struct Shell
        {
            public Vector2 pos;
            public float at;        // impact time
            public BigNumber damage;
            public float loot;
            public float radius;
        }

        private readonly List<Shell> flying = new List<Shell>();
        private Transform barrel;
        private float timer;
        private ActionArea area;

        protected override void Build()
        {
            Color c = ModuleColors.Of(ModuleType.Mortar);
            float inner = ModuleArt.Socket(transform, 5, 0.24f);
            ModuleArt.Poly(transform, 5, inner - 0.05f, c, 6);
            // Two-part launcher: a wide plinth and a long tube.
            var b = new GameObject("Barrel"); b.transform.SetParent(transform, false);
            barrel = b.transform;
            barrel.rotation = Quaternion.Euler(0f, 0f, Outward - 90f);
            ModuleArt.Rect(barrel, 0.27f, 0.30f, c, 8, new Vector2(0f, 0.02f), 0f, ModuleArt.Border);
            ModuleArt.Rect(barrel, 0.36f, 0.06f, ModuleArt.White, 10, new Vector2(0f, 0.27f), 0f, ModuleArt.Border);
            ModuleArt.Rect(barrel, 0.20f, 0.025f, ModuleArt.Dark, 12, new Vector2(0f, 0.30f)); // bore

            area?.Destroy();
            area = new ActionArea("MortarArea", ModuleColors.Of(ModuleType.Mortar), 0.05f);
        }

        private void OnDestroy() => area?.Destroy();

        private void Update()
        {
            if (barrel == null || EnemyManager.Instance == null || GameState.Instance == null) return;
            Mods mods = GameState.Instance.Mods;
            // The range area is drawn as a full circle, a half-arc of 180 around outward 0,
            // centered on this module. Target picking below uses the base center instead.
            area?.Update((Vector2)transform.position, 0f, 180f, Cannon.SharedRange);

            // This loop walks backwards so RemoveAt does not skip the next shell. Impact times are
            // compared against scaled Time.time, so slowing game time also delays landings.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                if (Time.time < flying[i].at) continue;
                Explode(flying[i]);
                flying.RemoveAt(i);
            }

            timer -= Time.deltaTime;
            if (timer > 0f) return;

            Vector2 baseCenter = BaseController.Instance != null ? (Vector2)BaseController.Instance.transform.position : Vector2.zero;
            float baseRange = Cannon.SharedRange;
            // Sampling around enemies: picks the enemy with the most neighbors inside the blast radius.
            if (!BestSpot(baseCenter, baseRange, BlastRadius, out Vector2 spot, out int count))
            {
                // The timer stays at zero instead of being reset to Cooldown, so the search
                // repeats every frame until some enemy comes into range.
                timer = 0f;
                return;
            }

            Vector2 delta = spot - (Vector2)transform.position;
            // The launcher parts are laid out with their length along local y, so the aim angle is
            // shifted by 90 degrees to point that axis at the target.
            barrel.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg - 90f);
            flying.Add(new Shell
            {
                pos = spot,
                at = Time.time + Economy.MortarFlight,
                damage = Economy.MortarDamage(Level) * (Syn.Damage * mods.MortarDamage),
                loot = Syn.Loot,
                radius = BlastRadius
            });
            // The warning ring lives for exactly the flight time, so it disappears at the moment
            // the shell lands.
            Marker(spot, BlastRadius, Economy.MortarFlight, true);
            Sfx.PlayGame(SfxId.MortarLaunch, 0.5f, true);
            timer = Cooldown;
        }

        /// <summary>
        /// Best blast center: a sampled enemy inside `range` of `center` with the most enemies within
        /// `radius` of it. Large crowds are sampled with a stride.
        /// </summary>
        public static bool BestSpot(Vector2 center, float range, float radius, out Vector2 spot, out int count)
        {
            spot = default;
            count = 0;
            List<Enemy> enemies = EnemyManager.Instance.Active;
            float r2 = range * range;
            float r2blast = radius * radius;
            // Crowds of more than 80 enemies are sampled with a stride. With 100 enemies the
            // stride is 2 and about 50 candidates are checked, but each candidate still counts
            // neighbors across the whole list.
            int stride = Mathf.Max(1, enemies.Count / 40);
            int best = 0;
            for (int i = 0; i < enemies.Count; i += stride)
            {
                Vector2 p = enemies[i].t.position;
                // Each candidate counts itself as a neighbor, so any sampled enemy inside range
                // gives n of at least 1. The method fails only when no sampled enemy is in range.
                // On a tie the earlier candidate is kept.
                if ((p - center).sqrMagnitude > r2) continue;
                int n = 0;
                for (int j = 0; j < enemies.Count; j++) if (((Vector2)enemies[j].t.position - p).sqrMagnitude <= r2blast) n++;
                if (n > best) { best = n; spot = p; }
            }
            count = best;
            return best > 0;
        }

        private void Explode(Shell s)
        {
            EnemyManager em = EnemyManager.Instance;
            if (em == null) return;
            List<Enemy> enemies = em.Active;
            // This loop runs from the end, which keeps it correct if Damage removes an enemy from
            // Active.
            for (int j = enemies.Count - 1; j >= 0; j--)
            {
                Enemy e = enemies[j];
                // The blast reaches half an enemy's radius further. With a blast radius of 1.0 and
                // an enemy radius of 0.4, the enemy is hit if its center is within 1.2.
                float rr = s.radius + e.radius * 0.5f;
                if (((Vector2)e.t.position - s.pos).sqrMagnitude > rr * rr) continue;
                EnemyManager.Src = 2; // mortar
                // Bosses take MortarBossMult, whatever their ranged value. Non-boss enemies with
                // ranged 3 take twice the damage, and all others take the stored damage.
                em.Damage(e, e.boss ? s.damage * Economy.MortarBossMult : e.ranged == 3 ? s.damage * 2d : s.damage, s.loot, false); // bosses and ranged type 3 take double
            }
            Marker(s.pos, s.radius, 0.3f, false);
            Sfx.PlayGame(SfxId.MortarBlast, 0.55f, true);
        }

        private static void Marker(Vector2 pos, float radius, float life, bool warning)
        {
            if (warning)
            {
                // warning: a thin white outline on the target spot
                MeshRenderer w = Shapes.CreateObject("MortarWarning", Shapes.Ring(48, 0.94f), Tint.Dim, 6);
                w.transform.position = pos;
                w.transform.localScale = new Vector3(radius, radius, 1f);
                Object.Destroy(w.gameObject, life);
            }
            else
            {
                // blast: a bright FILLED disc that eases out over a few steps — no outline, no growth
                MeshRenderer f = Shapes.CreateObject("MortarBlastFill", Shapes.Polygon(48), Tint.Reward, 2);
                f.transform.position = pos;
                f.transform.localScale = new Vector3(radius, radius, 1f);
                f.gameObject.AddComponent<BlastFill>().Init(f, life);
            }
        }

        /// <summary>Blast burst with NO expansion and no outline: a bright fill that steps through opacity. Steps stay half-transparent — never opaque.</summary>
        private class BlastFill : MonoBehaviour
        {
            private MeshRenderer rend;
            private float life;
            private float age;
            private static readonly float[] Alphas = { 0.34f, 0.25f, 0.17f, 0.09f, 0.03f };
            private static Material[] steps;

            public void Init(MeshRenderer r, float duration)
            {
                // One set of step materials is built the first time and then shared by every
                // blast.
                if (steps == null)
                {
                    steps = new Material[Alphas.Length];
                    for (int i = 0; i < steps.Length; i++)
                    {
                        Color c = Palette.Reward; c.a = Alphas[i];
                        steps[i] = Shapes.AreaMaterial(c);
                    }
                }
                rend = r;
                // Life has a floor of 0.05 so the step index in Update never divides by zero.
                life = Mathf.Max(0.05f, duration);
                rend.sharedMaterial = steps[0];
            }

            private void Update()
            {
                age += Time.unscaledDeltaTime;
                if (age >= life) { Destroy(gameObject); return; }
                // The step is age divided by life, times the five alpha steps, clamped to the last
                // one. With a life of 0.3 and an age of 0.13 this gives step 2, alpha 0.17.
                // Unscaled time keeps the fade running even when game time is slowed.
                int i = Mathf.Min(steps.Length - 1, (int)(age / life * steps.Length));
                rend.sharedMaterial = steps[i];
            }
        }
    }
}
