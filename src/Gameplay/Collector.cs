using Perimetro.Core;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // Núcleo: aporta renta pasiva; la gema late cada segundo.
    public class Collector : SlotModule
    {
        Transform gem;
        float pulse;
        float tick;

        public override ModuleType Type { get { return ModuleType.Collector; } }
        // Misma cifra que el tick de dinero.
        public BigNumber IncomePerSecond { get { return Economy.CollectorIncome(Level) * (Syn.Income * (GameState.Instance != null ? GameState.Instance.Mods.Income : 1f)); } }

        protected override void Build()
        {
            // Se desplaza un poco hacia fuera del centro.
            gem = ModuleArt.Container(transform, "Gem", SlotModule.Dir(Outward) * 0.14f);
            ModuleArt.Poly(gem, 4, 0.27f, ModuleArt.White, 4, Vector2.zero, 0f, ModuleArt.Border); // contorno
            ModuleArt.Poly(gem, 4, 0.22f, ModuleArt.Dark, 5); // separador Dark
            ModuleArt.Poly(gem, 4, 0.17f, ModuleColors.Of(ModuleType.Collector), 6); // cuerpo
            ModuleArt.Poly(gem, 4, 0.085f, ModuleArt.White, 7); // corazón blanco
        }

        void Update()
        {
            if (gem == null || GameState.Instance == null) return;
            float dt = Time.deltaTime;
            // Uses scaled frame time, so game speed multiplies income and a timeScale of 0 earns
            // nothing; 10 per second at dt 0.02 adds 0.2.
            GameState.Instance.AddCoins(IncomePerSecond * dt);
            tick += dt;
            // Subtracting keeps the overshoot so pulses stay on a one-second rhythm.
            if (tick >= 1f) { tick -= 1f; pulse = 1f; }
            if (pulse > 0f)
            {
                // Fades on real time, from 1.35x back to 1x in 0.25 s at any game speed.
                pulse = Mathf.Max(0f, pulse - Time.unscaledDeltaTime * 4f);
                float s = 1f + 0.35f * pulse;
                gem.localScale = new Vector3(s, s, 1f);
            }
        }
    }
}
