/*
 * Developer HUD with debug keys. Update smooths the frame time and handles the F3, F2 and K keys,
 * but only when no menu is open. OnGUI draws status lines downward from the top with Line, two
 * rows of key help at the bottom, and one large centred message. Notify sets a short-lived message
 * that OnGUI shows ahead of the between-waves reminder. HandlePrestigeKeys toggles mutators, buys
 * heritage nodes and runs a two-press ascension, sharing that message with the rest.
 */
using Perimetro.Core;
using Perimetro.UI;
using UnityEngine;

namespace Perimetro.Gameplay
{
    // HUD de desarrollo + teclado.
    public class DebugHud : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every instance; F3 flips it, and OnGUI draws nothing while it
        /// is false.
        /// </summary>
        public static bool Overlay; // visor de estadísticas

        GUIStyle style;
        /// <summary>
        /// A moving average of unscaled frame time, starting near 60 fps, that moves 5% toward each
        /// new delta so the fps readout settles gradually instead of jumping.
        /// </summary>
        float smoothDelta = 0.016f;
        string note = "";
        float noteUntil;

        /// <summary>
        /// Uses unscaled time, so the message lasts 2.5 s even with the game paused or sped up; a
        /// newer call replaces the current message.
        /// </summary>
        void Notify(string text) { note = text; noteUntil = Time.unscaledTime + 2.5f; }

        void Update()
        {
            // Runs before the null checks, so the average stays current while the game objects are
            // missing or a menu is open.
            smoothDelta = Mathf.Lerp(smoothDelta, Time.unscaledDeltaTime, 0.05f);
            var gs = GameState.Instance;
            var bc = BaseController.Instance;
            if (gs == null || bc == null) return;
            // Los menús (pausa/tienda/ascensión) ocultan la HUD del juego.
            if (PauseMenu.IsOpen || ShopMenu.IsOpen || AscendMenu.IsOpen || GameHud.Blocking) return;

            if (Input.GetKeyDown(KeyCode.F3)) Overlay = !Overlay;      // F3: estadísticas (F2 es estrés)
            if (Input.GetKeyDown(KeyCode.F2)) GetComponent<StressMode>().Toggle();
            if (Input.GetKeyDown(KeyCode.K)) { gs.AddCoins(new BigNumber(1000)); Notify("+1000 coins (debug)"); }
        }

        void HandlePrestigeKeys(GameState gs)
        {
            // Mutator i is bound to key F5 + i, so the first three use F5, F6 and F7.
            for (int i = 0; i < Prestige.Mutators.Length; i++)
            {
                if (Input.GetKeyDown(KeyCode.F5 + i))
                {
                    Prestige.TogglePending(Prestige.Mutators[i].Id);
                    Notify(Prestige.Mutators[i].Id + (Prestige.IsPending(Prestige.Mutators[i].Id) ? " SÍ" : " no") +
                        "  (núcleos de la próxima vuelta x" + Prestige.PendingBonus().ToString("0.00") + ")");
                }
            }
            if (Input.GetKeyDown(KeyCode.H))
            {
                // Tries the nodes in list order and stops after the first successful Buy, so one
                // press raises at most one node.
                foreach (var node in Prestige.Heritage)
                    if (Prestige.Buy(node)) { Notify("Herencia: " + node.Id + " nivel " + Prestige.Level(node.Id) + "  (quedan " + Prestige.Cores + " núcleos)"); break; }
            }
            if (Input.GetKeyDown(KeyCode.P))
            {
                int cores = Prestige.CoresFor(gs.Wave);
                if (cores <= 0) { Notify("Para ascender hace falta la oleada 5 o más"); return; }
                // Two-press confirmation: the first press arms a 4 s window and shows the reward,
                // and a second press inside it ascends and disarms.
                if (Time.unscaledTime < ascendArmedUntil)
                {
                    int gained = gs.Ascend();
                    Notify("ASCENDIDO  +" + gained + " núcleos");
                    ascendArmedUntil = 0f;
                }
                else
                {
                    ascendArmedUntil = Time.unscaledTime + 4f;
                    Notify("[P] otra vez para ascender: +" + cores + " núcleos, pierdes esta vuelta");
                }
            }
        }
        /// <summary>
        /// Starts at zero, so the first press always arms instead of ascending.
        /// </summary>
        float ascendArmedUntil;

        void OnGUI()
        {
            if (!Overlay) return;
            if (PauseMenu.IsOpen || ShopMenu.IsOpen || AscendMenu.IsOpen) return; // el menú activo pinta; esto solo cubre la pantalla
            // Created lazily because GUI.skin can only be read inside OnGUI.
            if (style == null) { style = new GUIStyle(GUI.skin.label) { richText = true }; }
            // The font scales with screen height: 1080 / 44 ≈ 24.5, which rounds to 25.
            style.fontSize = Mathf.RoundToInt(Screen.height / 44f);
            style.normal.textColor = Palette.Shape;

            var gs = GameState.Instance;
            var bc = BaseController.Instance;
            var sm = GetComponent<StressMode>();
            if (gs == null || bc == null) return;

            // Each row is 1.45 font heights tall, for example 25 × 1.45 = 36.25 px; Line moves
            // yTop down by that much.
            float lineH = style.fontSize * 1.45f, x = 16f, yTop = 10f, w = Screen.width - 32f;
            Line(ref yTop, x, w, lineH, string.Format("Oleada {0}    Monedas <color=#FFC83D>{1}</color> <color=#9E9EA3>(+{2}/s)</color>    Base {3}/{4}    Lados {5}",
                gs.Wave, gs.Coins, IncomeText(bc), bc.Hp, bc.MaxHp, bc.Sides));

            // Returning here also skips the key help and the large message.
            if (Tutorial.CardVisible) return; // con la tarjeta del tutorial visible no se muestra el desglose

            var focus = bc.ModuleAt(bc.SelectedSlot);
            string focusDesc = focus == null ? "<color=#9E9EA3>vacía</color>" : focus.Describe();
            Line(ref yTop, x, w, lineH, string.Format("Ranura {0}/{1}:  {2}", bc.SelectedSlot + 1, bc.Sides, focusDesc));
            // Último impacto: daño recibido y lo que absorbió el escudo de ese lado.
            if (Time.unscaledTime - bc.LastHitTime < 6f)
            {
                // LastAbsorbed is shown as a percentage, so 0.35 appears as 35 %.
                string extra = bc.LastAbsorbed > 0f
                    ? string.Format("<color=#FFC83D>el escudo absorbió {0} %</color>", Mathf.RoundToInt(bc.LastAbsorbed * 100f))
                    : "sin escudo en ese lado";
                Line(ref yTop, x, w, lineH, string.Format("Último golpe: -{0}  ({1})", bc.LastHitDamage, extra));
            }
            if (Time.unscaledTime - gs.LastDefeatTime < 3f)
                Line(ref yTop, x, w, lineH, "<color=#FF3B3B>BASE DESTRUIDA - se repite la oleada</color>");

            // The floor on the delta avoids dividing by zero and caps the reading at 10000 fps.
            float fps = 1f / Mathf.Max(smoothDelta, 0.0001f);
            string stressLabel = sm != null && sm.Active ? "  <color=#FF3B3B>STRESS</color>" : "";
            Line(ref yTop, x, w, lineH, string.Format("{0:0} fps   enemigos {1}   disparos {2}   x{3:0}{4}{5}   núcleos {6}  ascensión [P] (+{7})",
                fps, EnemyManager.Instance.Active.Count, ProjectileManager.Instance.Active.Count, Time.timeScale,
                GameHud.Paused ? " EN PAUSA" : "", stressLabel, Prestige.Cores, Prestige.CoresFor(gs.Wave)));

            // Leaves room for two key-help rows plus a 12 px margin above the bottom edge.
            float bottom = Screen.height - lineH * 2f - 12f;
            GUI.Label(new Rect(x, bottom, w, lineH), $"[<][>] ranura   [Q] cañón {Economy.ModuleCost(ModuleType.Cannon, bc.Count(ModuleType.Cannon))}   " +
                $"[W] escudo {Economy.ModuleCost(ModuleType.Shield, bc.Count(ModuleType.Shield))}   " +
                $"[E] recolector {Economy.ModuleCost(ModuleType.Collector, bc.Count(ModuleType.Collector))}   " +
                $"[R] láser {Economy.ModuleCost(ModuleType.Laser, bc.Count(ModuleType.Laser))}", style);
            string upCost = focus == null ? "-" : focus.NextUpgradeCost.ToString();
            // Shows "máx" instead of a price once the base has MaxSides sides.
            string sideCost = bc.Sides >= BaseController.MaxSides ? "máx" : Economy.SideCost(bc.Sides).ToString();
            GUI.Label(new Rect(x, bottom + lineH, w, lineH), $"[X] quitar   [U] mejorar {upCost}   [G] lado nuevo {sideCost}   [Tab] tienda   [B] árbol   [K] +1000 monedas   [1][2][3] velocidad   [Espacio] pausa   [Esc] menú   [V] alcance   [F2] estrés", style);

            // Aviso temporal, o recordatorio de tienda y árbol entre oleadas.
            string note = null;
            // The local variable shadows the field, so this.note reads the stored message; an
            // active Notify takes priority over the intermission reminder.
            if (Time.unscaledTime < noteUntil) note = this.note;
            else if (WaveSpawner.Instance != null && WaveSpawner.Instance.InIntermission) note = "Oleada superada - [Tab] tienda, [B] árbol";
            if (note != null)
            {
                // A per-call copy of the base style, with a larger font scaled as height / 24 and
                // centred text.
                var big = new GUIStyle(style) { fontSize = Mathf.RoundToInt(Screen.height / 24f), alignment = TextAnchor.UpperCenter };
                big.normal.textColor = new Color(1f, 0.78f, 0.24f); // Gold
                GUI.Label(new Rect(0f, Screen.height * 0.16f, Screen.width, Screen.height * 0.1f), note, big);
            }
        }

        static string IncomeText(BaseController b)
        {
            BigNumber sum = BigNumber.Zero;
            // Walks every slot and adds income only from Collector modules.
            for (int i = 0; i < b.Sides; i++)
                if (b.ModuleAt(i) is Collector c) sum += c.IncomePerSecond; // sólo los que producen
            return sum.ToString();
        }

        void Line(ref float y, float x, float w, float h, string text)
        {
            GUI.Label(new Rect(x, y, w, h), text, style);
            y += h;
        }
    }
}
