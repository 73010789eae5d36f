using UnityEngine;

namespace Perimetro.Gameplay
{
    // Never damages. Its reach is the same circle as the cannon's, and within
    // that region it holds a fan whose width comes from the upgrades.
    public class Slower : SlotModule
    {
        public const float BaseArcHalf = 90f;
        public override ModuleType Type => ModuleType.Slower;
        public float Reduction => Economy.SlowReduction(Level, GameState.Instance != null ? GameState.Instance.Mods.SlowPower : 1f);
        public float Circle => Cannon.SharedRange;

        // The two edges of the fan, drawn as thin bars out to the circle.
        Transform edgeA;
        Transform edgeB;
        ActionArea area;

        protected override void Build()
        {
            var c = ModuleColors.Of(ModuleType.Slower);

            // One emitter for the whole module: a light wheel, a dark well,
            // three colour bars sharing the centre, and an eye.
            var emitter = ModuleArt.Container(transform, "Emitter", Dir(Outward) * 0.14f, 0f);
            ModuleArt.Poly(emitter, 8, 0.27f, ModuleArt.White, 4, Vector2.zero, 0f, 0.035f);
            ModuleArt.Poly(emitter, 8, 0.22f, ModuleArt.Dark, 5);
            for (int i = 0; i < 3; i++)
                ModuleArt.Rect(emitter, 0.055f, 0.38f, c, 6, Vector2.zero, i * 60f, 0f, tapered: true);
            ModuleArt.Poly(emitter, 6, 0.065f, ModuleArt.White, 7);

            edgeA = Shapes.CreateObject("ArcEdgeA", Shapes.Barrel(), Tint.Dim, -4, transform).transform;
            edgeB = Shapes.CreateObject("ArcEdgeB", Shapes.Barrel(), Tint.Dim, -4, transform).transform;

            // The ground inside the fan turns the colour of the snare while it works.
            area?.Destroy();
            // Build runs again on every Reposition, so the previous area is destroyed before a new
            // one is made.
            area = new ActionArea("SlowArea", ModuleColors.Of(ModuleType.Slower), 0.085f);
        }

        void OnDestroy() => area?.Destroy();

        public float ArcHalfNow
        {
            get
            {
                // SlowArc scales the 90° half-angle. At 1.5 the half-angle is 135°. At 2 or more
                // it is held at 180°, a full circle.
                float width = BaseArcHalf * (GameState.Instance != null ? GameState.Instance.Mods.SlowArc : 1f);
                // A fan wider than a half turn would meet itself on the far side.
                return Mathf.Min(180f, width);
            }
        }

        void PlaceEdge(Transform edge, float angle, float circle)
        {
            Vector2 pos = transform.position;
            edge.position = pos;
            // The barrel points along its local +y, which sits at 90°. Subtracting 90 turns that
            // +y towards `angle`.
            edge.rotation = Quaternion.Euler(0f, 0f, angle - 90f);
            // Dividing by the parent's scale keeps the world width at 0.04 and the length at the
            // reach. This holds only if the scale is uniform.
            float parentScale = transform.lossyScale.x;
            edge.localScale = new Vector3(0.04f / parentScale, Laser.Reach(pos, Dir(angle), circle) / parentScale, 1f);
        }

        void Update()
        {
            // edgeA is null until Build has run.
            if (edgeA == null || EnemyManager.Instance == null || GameState.Instance == null) return;
            float circle = Circle;
            float arc = ArcHalfNow;
            float angle = VisualOutward;
            PlaceEdge(edgeA, angle + arc, circle);
            PlaceEdge(edgeB, angle - arc, circle);

            area.Update(transform.position, angle, arc, circle);

            // Inside the fan means within the circle AND within the half-angle
            // measured from the module itself, not from the centre.
            Vector2 me = transform.position;
            float factor = 1f - Reduction;
            // The snare lasts at least 0.2 s or two frames, so a slow frame cannot let it lapse
            // between checks.
            float expires = Time.time + Mathf.Max(0.2f, Time.deltaTime * 2f);
            // Squared distances avoid a square root. The circle is measured from the world origin.
            float reachSq = circle * circle;
            var list = EnemyManager.Instance.Active;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                Vector2 p = e.t.position;
                if (p.sqrMagnitude > reachSq || !Laser.InArc(angle, me, p, arc)) continue;
                // The strongest snare wins. The factor is overwritten only when the old snare has
                // expired or this one slows more. For example, 0.6 does not replace a live 0.4,
                // but the expiry is still refreshed.
                if (Time.time >= e.slowUntil || factor < e.slowFactor) e.slowFactor = factor;
                e.slowUntil = expires;
            }
        }
    }
}
