using UnityEngine;

namespace Perimetro.Gameplay
{
    // Level multiplies absorption and area repair. The short flash on a hit is
    // purely a cue.
    public class Shield : SlotModule
    {
        Transform plate;
        float flash;

        public override ModuleType Type => ModuleType.Shield;
        /// <summary>
        /// Combines level, the neighbour shield factor and the global ShieldAbsorb. The global term
        /// falls back to 1 while there is no GameState.
        /// </summary>
        public float Reduction => Economy.ShieldAbsorption(Level, Syn.Shield, GameState.Instance != null ? GameState.Instance.Mods.ShieldAbsorb : 1f);
        public float RepairPerSecond => Economy.ShieldRepair(Level);

        protected override void Build()
        {
            var c = ModuleColors.Of(ModuleType.Shield);

            // A plate rather than a dome: it faces the border and reads from any
            // angle. Built as its own container so a hit can pop it without
            // rescaling the parts that share this object's scale.
            plate = ModuleArt.Container(transform, "Plate", Dir(Outward) * 0.1f, Outward - 90f);

            // As wide as one side of the border polygon.
            var hub = BaseController.Instance;
            // Chord of a regular polygon, 2R·sin(π/n). For example, R = 2 and n = 6 gives 2 · 2 ·
            // 0.5 = 2. The width is 1 when there is no base.
            float width = hub != null ? 2f * hub.Radius * Mathf.Sin(Mathf.PI / hub.Sides) : 1f;

            ModuleArt.Rect(plate, width, 0.11f, c, 4, new Vector2(0f, -0.055f), 0f, 0.035f);
            ModuleArt.Rect(plate, width * 0.9f, 0.022f, ModuleArt.White, 6, new Vector2(0f, 0.025f), 0f, 0f);
            for (int i = -1; i <= 1; i++) ModuleArt.Poly(plate, 4, 0.028f, ModuleArt.Dark, 6, new Vector2(i * width * 0.26f, -0.03f), 0f, 0f);
            ModuleArt.Poly(plate, 6, 0.085f, c, 8, new Vector2(-width * 0.5f, 0f), 0f, 0.035f);
            ModuleArt.Poly(plate, 6, 0.085f, c, 8, new Vector2(width * 0.5f, 0f), 0f, 0.035f);
        }

        public void Flash() => flash = 1f;

        void Update()
        {
            if (plate == null || flash <= 0f) return;
            // Unscaled time keeps the flash fading even when the game's time scale is changed. It
            // fades from 1 to 0 in 1/6 s.
            flash = Mathf.Max(0f, flash - Time.unscaledDeltaTime * 6f);
            // At full flash the plate is 1.22 wide and 1.9 tall. The frame that reaches 0 writes
            // exactly (1, 1) before the early return takes over.
            plate.localScale = new Vector3(1f + 0.22f * flash, 1f + 0.9f * flash, 1f);
        }
    }
}
