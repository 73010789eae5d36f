using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // Núcleo: cañón que dispara sólo al objetivo, por defecto el enemigo más cercano a la base (TargetFarthest = el más alejado). El alcance es global: 7.5 + 0.1 por nivel del cañón más alto de la base, por el multiplicador de mejoras, con tope 9.5.
    public class Cannon : SlotModule
    {
        const float BarrelLength = 0.55f;
        const int MaxShotsPerFrame = 8; // tope de disparos por paso; evita deuda sin límite.

        public bool TargetFarthest; // false = el más cercano a la base (por defecto), true = el más alejado (opción)
        // >0 sustituye al alcance calculado.
        public static float RangeOverride;

        // El alcance crece con el nivel del cañón más alto de la base (no depende de cuántos haya), con tope.
        public const float BaseRange = 7.5f;
        public const float RangePerLevel = 0.1f;
        public const float MaxRange = 9.5f;

        Transform barrel;
        float timer;
        float punch;
        float aimAngle; // lo que se ve gira hacia el objetivo a velocidad finita: nada se reorienta de golpe
        const float TurnRate = 12f;
        const float FireCone = 18f; // dispara en cuanto el objetivo entra en este ángulo
        Enemy aimTarget;
        int aimVersion;

        public float Cooldown = 0.5f;

        public override ModuleType Type { get { return ModuleType.Cannon; } }

        public static float SharedRange
        {
            get
            {
                // Any positive override wins outright; zero or negative falls back to the computed
                // range.
                if (RangeOverride > 0f) return RangeOverride;
                int best = BaseController.Instance != null ? BaseController.Instance.BestLevel(ModuleType.Cannon) : 0;
                return RangeFor(best, GameState.Instance != null ? GameState.Instance.Mods.CannonRange : 1f);
            }
        }
        public static float RangeFor(int bestCannonLevel, float rangeMult)
        {
            // The cap applies after the multiplier: level 10 at x1 gives 8.5, level 20 gives 9.5,
            // and level 30 at x1.2 gives 12.6, capped to 9.5.
            return Mathf.Min(MaxRange, (BaseRange + RangePerLevel * bestCannonLevel) * rangeMult);
        }
        public float EffectiveRange { get { return SharedRange; } }

        protected override void Build()
        {
            Color c = ModuleColors.Of(ModuleType.Cannon);
            float r = ModuleArt.Socket(transform, 8, 0.22f, 3);
            ModuleArt.Poly(transform, 8, r - 0.05f, c, 6); // relleno interior
            var barrelGo = new GameObject("Barrel");
            barrelGo.transform.SetParent(transform, false);
            barrel = barrelGo.transform;
            // Rectángulo alargado posicionado de modo que su centro anda en (0, 0.12).
            // El transform se rota por (angleDegrees - 90) -> el hijo va en local +Y.
            ModuleArt.Rect(barrel, 0.18f, 0.17f, c, 8, new Vector2(0, 0.00f), 0, 0.035f, false);
            ModuleArt.Rect(barrel, 0.10f, 0.40f, ModuleArt.White, 10, new Vector2(0, 0.12f), 0, 0.035f, false);
            ModuleArt.Rect(barrel, 0.19f, 0.07f, c, 12, new Vector2(0, 0.46f), 0, 0.035f, false);
            Aim(Outward);
        }

        void Aim(float angleDegrees)
        {
            aimAngle = angleDegrees;
            if (barrel != null) barrel.rotation = Quaternion.Euler(0, 0, angleDegrees - 90f);
        }

        void TurnToward(Enemy e, float dt)
        {
            Vector2 to = (Vector2)e.t.position - (Vector2)transform.position;
            float target = Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg;
            // Closes 1 - e^(-12·dt) of the remaining angle per call, about 18 % at 60 fps,
            // independent of frame rate.
            Aim(Mathf.LerpAngle(aimAngle, target, 1f - Mathf.Exp(-TurnRate * dt)));
        }

        void OnEnable() { SimClock.Step += Tick; }
        void OnDisable() { SimClock.Step -= Tick; }

        void Tick(float dt)
        {
            if (barrel == null || EnemyManager.Instance == null || ProjectileManager.Instance == null || GameState.Instance == null) return;
            var m = GameState.Instance.Mods;
            timer -= dt;
            if (punch > 0f)
            {
                punch = Mathf.Max(0f, punch - dt * 8f);
                // Recoil pushes the barrel back along the aim by up to 0.07 units and returns it
                // in 1/8 s.
                barrel.localPosition = SlotModule.Dir(aimAngle) * (-0.07f * punch);
            }
            // Si el objetivo ya no existe, retirarlo evita que el cañón se congele hacia una captura caducada.
            if (aimTarget != null && (!aimTarget.alive || aimTarget.version != aimVersion)) aimTarget = null;
            if (aimTarget != null) TurnToward(aimTarget, dt); // sigue girando hacia el objetivo
            if (timer > 0f) return; // sigue centrando en silencio mientras se enfría
            Vector2 p = transform.position;
            float range = EffectiveRange;
            Vector2 origin = BaseController.Instance != null ? (Vector2)BaseController.Instance.transform.position : Vector2.zero;
            var e = TargetFarthest ? EnemyManager.Instance.FarthestInArea(p, origin, range) : EnemyManager.Instance.NearestInArea(p, origin, range);
            if (e == null) { timer = 0f; return; } // sin objetivo: listo al instante
            // A different version on the same enemy object counts as a new target.
            if (e != aimTarget || e.version != aimVersion)
            {
                aimTarget = e; aimVersion = e.version; // objetivo nuevo
                TurnToward(e, dt);
            }
            Vector2 to = (Vector2)e.t.position - p;
            float diff = Mathf.Abs(Mathf.DeltaAngle(aimAngle, Mathf.Atan2(to.y, to.x) * Mathf.Rad2Deg));
            // Outside the cone the timer is zeroed, so the shot goes out on the first step the aim
            // comes within 18 degrees.
            if (diff > FireCone) { timer = 0f; return; }
            BigNumber dmg = Economy.CannonDamage(Level) * (Syn.Damage * m.CannonDamage);
            // Example: a 0.5 s base with rate multipliers 1.25 and 2 gives 0.2 s between shots.
            float cooldown = Cooldown / (Syn.Rate * m.CannonRate);
            int shots = 0;
            // timer works as a debt: when a step is longer than the cooldown, several shots go out
            // in one step, at most 8.
            while (timer <= 0 && shots < MaxShotsPerFrame)
            {
                // barrel.up points along the aim because of the -90 rotation, so shots start at
                // the barrel tip.
                Vector2 muzzle = p + (Vector2)barrel.up * BarrelLength;
                // If the spawn is refused, the burst stops and the leftover debt is cleared below.
                if (!ProjectileManager.Instance.Spawn(muzzle, e, dmg, Syn.Loot)) break;
                timer += cooldown;
                shots++;
                punch = 1f;
                Perimetro.Audio.Sfx.PlayGame(Perimetro.Audio.SfxId.Shot, 0.3f, true);
            }
            if (timer < 0f) timer = 0f;
        }
    }
}
