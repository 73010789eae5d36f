using System.Collections.Generic;
using Perimetro.Audio;
using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>Rotating continuous beam with its own arc. Damage ticks while the beam is on target.</summary>
    public class Laser : SlotModule
    {
        /// <summary>
        /// Degrees per second the aim can turn. Both values are static, so changing them changes
        /// every laser at once.
        /// </summary>
        public static float TurnSpeed = 150f;
        /// <summary>
        /// Half-angle of the cone either side of Outward; 90 gives a 180° arc.
        /// </summary>
        public static float ArcHalf = 90f;

        public override ModuleType Type => ModuleType.Laser;

        private Transform beam;
        private Transform edgeA, edgeB;
        private float aim;
        private float tickTimer;
        private ActionArea area;
        private const float TickTime = 0.1f;
        private const float BaseWidth = 0.11f;

        /// <summary>True when the direction toward the target is inside the cone around outward.</summary>
        public static bool InArc(float outward, Vector2 from, Vector2 to)
        {
            return InArc(outward, from, to, ArcHalf);
        }

        public static bool InArc(float outward, Vector2 from, Vector2 to, float half)
        {
            // DeltaAngle wraps the difference into -180..180, so outward 170° and a target at
            // -170° differ by 20°, not 340°.
            float a = Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle(outward, a)) <= half;
        }

        /// <summary>Distance out to the circle boundary — 0 if the origin has exited it.</summary>
        public static float Reach(Vector2 origin, Vector2 dir, float circle)
        {
            // Solves |origin + t·dir| = circle for the far root t, with the circle centred on the
            // world origin; dir must be unit length.
            float b = Vector2.Dot(origin, dir);
            float c = origin.sqrMagnitude - circle * circle;
            // The inner Max keeps Sqrt off a negative when the ray misses the circle. Worked
            // example: origin (0.5,0), dir (1,0), circle 2 gives b=0.5, c=-3.75, root 2, so reach
            // 1.5.
            return Mathf.Max(0f, -b + Mathf.Sqrt(Mathf.Max(0f, b * b - c)));
        }

        protected override void Build()
        {
            Color cyan = ModuleColors.Of(ModuleType.Laser);
            Transform em = ModuleArt.Container(transform, "Emitter", Dir(Outward) * 0.14f, Outward - 90f);
            // Six-point star — sharper shape for the laser module.
            ModuleArt.Poly(em, 6, 0.27f, ModuleArt.White, 4, Vector2.zero, 0f, 0.035f);
            ModuleArt.Poly(em, 6, 0.22f, ModuleArt.Dark, 5);
            ModuleArt.Poly(em, 6, 0.17f, cyan, 6);
            // Collimator fins.
            ModuleArt.Rect(em, 0.06f, 0.24f, cyan, 8, new Vector2(-0.13f, 0.04f), 28f, 0.035f);
            ModuleArt.Rect(em, 0.06f, 0.24f, cyan, 10, new Vector2(0.13f, 0.04f), -28f, 0.035f);
            // Bright optical core.
            ModuleArt.Poly(em, 6, 0.09f, ModuleArt.Dark, 12);
            ModuleArt.Poly(em, 6, 0.05f, ModuleArt.White, 13);

            // The beam is deliberately thin — the arc is what carries the build.
            MeshRenderer b = Shapes.CreateObject("Beam", Shapes.Barrel(), Tint.Reward, 4, transform);
            beam = b.transform;
            beam.localScale = new Vector3(BaseWidth, 1f, 1f);
            // Soft halo around the thin core: tight inner glow plus a wider faint one, additive
            // — the beam blooms without getting thick.
            Color lg = ModuleColors.Of(ModuleType.Laser);
            MeshRenderer bw = Shapes.CreateObject("BeamGlowWide", Shapes.Barrel(), Tint.Reward, 3, beam);
            bw.sharedMaterial = Shapes.AreaMaterial(new Color(lg.r, lg.g, lg.b, 0.13f));
            bw.transform.localScale = new Vector3(4.2f, 1f, 1f);
            MeshRenderer bm = Shapes.CreateObject("BeamGlowMid", Shapes.Barrel(), Tint.Reward, 3, beam);
            bm.sharedMaterial = Shapes.AreaMaterial(new Color(1f, 0.95f, 1f, 0.25f));
            bm.transform.localScale = new Vector3(2.2f, 1f, 1f);
            beam.gameObject.SetActive(false);
            aim = Outward;

            edgeA = Shapes.CreateObject("ArcEdgeA", Shapes.Barrel(), Tint.Dim, -4, transform).transform;
            edgeB = Shapes.CreateObject("ArcEdgeB", Shapes.Barrel(), Tint.Dim, -4, transform).transform;

            // Drops any area left from an earlier Build, so each laser owns only one.
            area?.Destroy();
            area = new ActionArea("LaserArea", ModuleColors.Of(ModuleType.Laser), 0.07f);
        }

        private void OnDestroy() => area?.Destroy();

        protected override void OnJammed(bool jammed)
        {
            if (jammed && beam != null) beam.gameObject.SetActive(false);
        }

        // The boundary: the spot where the straight edge through the center meets the circle.
        private void PlaceEdge(Transform edge, float angle, float circle)
        {
            Vector2 o = transform.position;
            Vector2 d = Dir(angle);
            edge.position = o;
            edge.rotation = Quaternion.Euler(0f, 0f, angle - 90f);
            // Edges are children of this transform, so length and width are divided by its scale
            // to keep world size; this assumes uniform scale.
            float hostScale = transform.lossyScale.x; // sector scale, so the dash stays thin
            edge.localScale = new Vector3(0.04f / hostScale, Reach(o, d, circle) / hostScale, 1f);
        }

        private void Update()
        {
            if (beam == null || EnemyManager.Instance == null || GameState.Instance == null) return;
            Mods mods = GameState.Instance.Mods;
            var dt = Time.deltaTime;
            float baseRange = Cannon.SharedRange * mods.LaserLength;
            float width = BaseWidth * mods.LaserWidth;
            // Interpolated pose so the arc and beam don't stutter at the sim tick rate.
            float vOut = VisualOutward;

            PlaceEdge(edgeA, vOut + ArcHalf, baseRange);
            PlaceEdge(edgeB, vOut - ArcHalf, baseRange);
            area.Update((Vector2)transform.position, vOut, ArcHalf, baseRange);

            // Nearest enemy inside the cone and within range.
            Vector2 origin = (Vector2)transform.position + Dir(aim) * 0.25f;
            Enemy target = null;
            float best = float.MaxValue;
            List<Enemy> a = EnemyManager.Instance.Active;
            for (int i = 0; i < a.Count; i++)
            {
                Vector2 p = a[i].t.position;
                // The range test is against the world origin, the same circle Reach clips to, not
                // against the module.
                if (p.sqrMagnitude > baseRange * baseRange) continue;
                // The cone uses the drawn outward, not aim, so the arc never turns with the beam.
                if (!InArc(vOut, origin, p)) continue;
                float d = (p - origin).sqrMagnitude;
                if (d < best) { best = d; target = a[i]; }
            }

            float desired = aim;
            if (target != null)
            {
                Vector2 toTarget = (Vector2)target.t.position - origin;
                desired = Mathf.Atan2(toTarget.y, toTarget.x) * Mathf.Rad2Deg;
                // Aim only moves while there is a target; with none it holds its last angle.
                aim = Mathf.MoveTowardsAngle(aim, desired, TurnSpeed * dt);
            }

            // Fires only once aim is within 10° of the target, so the beam never sweeps on while
            // still turning.
            bool active = target != null && Mathf.Abs(Mathf.DeltaAngle(aim, desired)) < 10f;
            if (beam.gameObject.activeSelf != active) beam.gameObject.SetActive(active);
            if (!active) return;

            // The beam follows the module but only reaches as far as the range circle.
            origin = (Vector2)transform.position + Dir(aim) * 0.25f;
            float reach = Reach(origin, Dir(aim), baseRange);
            beam.position = origin;
            beam.rotation = Quaternion.Euler(0f, 0f, aim - 90f);
            // Width swings between 0.75× and 1.25×. Unscaled time keeps the pulse going at any
            // time scale.
            float pulse = 1f + 0.25f * Mathf.Sin(Time.unscaledTime * 55f);
            beam.localScale = new Vector3(width * pulse, reach / transform.lossyScale.x, 1f);

            tickTimer -= dt;
            if (tickTimer > 0f) return;
            // Adding rather than resetting keeps the leftover time, so the average stays at 10
            // ticks per second. At most one tick fires per frame.
            tickTimer += TickTime;
            Sfx.PlayGame(SfxId.LaserTick, 0.25f);
            // One tick deals a tenth of a second's worth of dps.
            BigNumber dps = Economy.LaserDps(Level) * (Syn.Damage * mods.LaserDps * TickTime);
            Vector2 beamDir = Dir(aim);
            // Hits every enemy CROSSING the ray up to `reach` — within the width band — not just a
            // blob's center.
            List<Enemy> list = EnemyManager.Instance.Active;
            // Walks backwards, so if Damage removes an enemy from Active, no unvisited entry
            // shifts into an index already passed.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Enemy e = list[i];
                Vector2 p = e.t.position;
                // Clamping to the segment measures enemies behind the emitter from the origin and
                // enemies past the reach from the tip.
                float s = Mathf.Clamp(Vector2.Dot(p - origin, beamDir), 0f, reach);
                // Uses the unpulsed width, so the hit band does not pulse with the visuals.
                if ((p - (origin + beamDir * s)).magnitude <= e.radius + width * 0.5f)
                {
                    EnemyManager.Src = 1; // lasers
                    EnemyManager.Instance.Damage(e, dps, Syn.Loot, false);
                }
            }
        }
    }
}
