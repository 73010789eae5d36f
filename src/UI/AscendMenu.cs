/*
 * Builds, on Awake, a hidden screen-space canvas with an ascend row, one toggle row per Prestige
 * mutator and one purchase row per Prestige heritage node. It also adds a cores counter, a detail
 * card and a timed message card. Update polls the keyboard and gamepad each frame: in endless mode
 * P or the east button opens the menu. Opening freezes the game by setting Time.timeScale to 0,
 * and Close restores the saved scale. Rows hold label delegates, so every label re-reads Prestige
 * state, and all timers use unscaled time because scaled time stands still while open.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using Perimetro.Audio;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>Ascend/Heritage/Mutators. Only in endless: P or the gamepad's east button opens it,
    /// ESC or the same button closes it. Outside endless the press only shows a notice.</summary>
    public class AscendMenu : MonoBehaviour
    {
        /// <summary>
        /// Row width in canvas units; Step is the downward advance per row, which leaves 6 units
        /// between rows of height RowH.
        /// </summary>
        private const float W = 860f;
        private const float RowH = 50f;
        private const float Step = 56f;
        private GameObject root;
        private MenuRow ascendRow;
        private MenuRow[] mutRows, herRows;
        private Text coresLabel, detail, infoLabel;
        private Image infoCard, detailCard;
        /// <summary>
        /// Time scale in force when the menu opened, put back by Close and by OnDestroy.
        /// </summary>
        private float prevScale = 1f;
        /// <summary>
        /// Last row known to hold the EventSystem selection; Describe reads it, and Update
        /// reselects it when the selection is lost.
        /// </summary>
        private GameObject lastSelected;
        /// <summary>
        /// Unscaled time until which a second ascend press confirms; 0 means disarmed.
        /// </summary>
        private float armedUntil;
        private string message = "";
        /// <summary>
        /// Unscaled time until which message is shown in the info card.
        /// </summary>
        private float messageUntil;

        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Frame on which Close last ran, or -1 before any close; this class compares the matching
        /// fields of ShopMenu and PauseMenu with the current frame, so a press that closes one of
        /// those menus does not also act here.
        /// </summary>
        public static int ClosedFrame = -1;

        private void Awake() { Build(); root.SetActive(false); IsOpen = false; }
        /// <summary>
        /// Puts the saved time scale back if the object is destroyed while the menu is open, so the
        /// game is not left frozen.
        /// </summary>
        private void OnDestroy() { if (IsOpen) Time.timeScale = prevScale; IsOpen = false; }

        private void Build()
        {
            root = new GameObject("AscendCanvas", typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main; canvas.planeDistance = 5f; canvas.sortingOrder = 91;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            var rt = (RectTransform)root.transform;

            var dim = UiKit.Block(rt, "Dim", new Color(0.01f, 0.04f, 0.08f, 0.95f));
            UiKit.GridOver(dim.rectTransform);
            dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
            dim.rectTransform.offsetMin = Vector2.zero; dim.rectTransform.offsetMax = Vector2.zero;
            UiKit.Place(UiKit.LocLabel(rt, "Title", "asc.title", 56, TextAnchor.UpperLeft, UiTheme.Ice).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(80, -30), new Vector2(W, 80));

            // Rows stack downward from here: the ascend row sits at -110, y drops by Step to -166
            // and then by 14 to -180, the mutator header lands at -174 and the first mutator row
            // at -218.
            float y = -110f;
            ascendRow = Row(rt, ref y, () => AscendLabel(), () => TryAscend(), SfxId.MenuConfirm);
            y -= 14f;
            Header(rt, ref y, "asc.mutators");
            mutRows = new MenuRow[Prestige.Mutators.Length];
            for (int i = 0; i < mutRows.Length; i++)
            {
                // Copied into a per-iteration local so each label and action closure keeps its own
                // mutator instead of the shared loop index.
                var m = Prestige.Mutators[i];
                mutRows[i] = Row(rt, ref y, () => (Prestige.IsPending(m.Id) ? "[x]  " : "[  ]  ") + Loc.T(m.NameKey),
                    () => ToggleMutator(m), SfxId.MenuConfirm);
            }
            y -= 14f;
            Header(rt, ref y, "asc.heritage");
            herRows = new MenuRow[Prestige.Heritage.Length];
            for (int i = 0; i < herRows.Length; i++)
            {
                var h = Prestige.Heritage[i];
                herRows[i] = Row(rt, ref y, () => HeritageLabel(h), () => BuyHeritage(h), SfxId.MenuConfirm);
            }

            coresLabel = UiKit.Label(rt, "Cores", "", 44, TextAnchor.UpperRight, UiTheme.Orange);
            UiKit.Place(coresLabel.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-80, -40), new Vector2(800, 70));

            detailCard = UiKit.Card(rt, "DetailCard");
            UiKit.Place(detailCard.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-80, -170), new Vector2(780, 300));
            detail = UiKit.CardLabel(detailCard, 34, TextAnchor.UpperLeft, UiTheme.Ice);

            infoCard = UiKit.Card(rt, "MessageCard");
            UiKit.Place(infoCard.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 84), new Vector2(600, 80));
            infoLabel = UiKit.CardLabel(infoCard, 34, TextAnchor.MiddleLeft, UiTheme.Orange);
            infoCard.gameObject.SetActive(false);

            var hints = HintBar.Create(rt, "Hints", "hint.asc", 34, TextAnchor.LowerCenter, UiTheme.IceDim);
            UiKit.Place(hints.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 4), new Vector2(1500, 64));
        }

        /// <summary>
        /// Creates a row at the current y with the given label delegate, action and sound, then
        /// lowers y by Step so the next row goes below it.
        /// </summary>
        private static MenuRow Row(RectTransform parent, ref float y, Func<string> label, Action activate, SfxId sound)
        {
            var r = MenuRow.Create(parent, "Row", new Vector2(80, y), new Vector2(W, RowH));
            r.Label = label; r.OnActivate = activate; r.ActivateSound = sound;
            y -= Step;
            return r;
        }

        /// <summary>
        /// Places a section title 6 units above the current y and then lowers y by 38 for the rows
        /// that follow.
        /// </summary>
        private static void Header(RectTransform parent, ref float y, string key)
        {
            UiKit.Place(UiKit.LocLabel(parent, "Header", key, 28, TextAnchor.LowerLeft, UiTheme.IceDim).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(84, y + 6), new Vector2(W, 34));
            y -= 38f;
        }

        private static GameState G => GameState.Instance;
        private bool Armed => Time.unscaledTime < armedUntil;

        /// <summary>
        /// With nothing to gain, the label names the wave requirement; while armed, it shows the
        /// confirm text instead of the gain, prompting the second press.
        /// </summary>
        private string AscendLabel()
        {
            int gain = Prestige.CoresFor(G.Wave);
            if (gain <= 0) return Loc.T("asc.go") + "   (" + Loc.T("asc.needwave") + ")";
            return Armed ? Loc.T("asc.confirm") : Loc.T("asc.go") + "   +" + gain + " " + Loc.T("asc.cores");
        }

        /// <summary>
        /// Shows level against maximum, then the next level's cost, in parentheses when the current
        /// cores can't pay it; for example, level 2 of 5 costing 30 with 20 cores reads "2 / 5
        /// (30)".
        /// </summary>
        private static string HeritageLabel(HeritageNode h)
        {
            int lvl = Prestige.Level(h.Id);
            string cost = lvl >= h.MaxLevel ? Loc.T("asc.max") : (Prestige.Cores >= h.Cost(lvl) ? h.Cost(lvl).ToString() : "(" + h.Cost(lvl) + ")");
            return Loc.T(h.NameKey) + "   " + lvl + " / " + h.MaxLevel + "   " + cost;
        }

        /// <summary>
        /// Ascending takes two presses: the first arms a four-second window, and a press inside it
        /// calls G.Ascend and reports the gain. For example, a press at unscaled time 10 arms until
        /// 14; another at 12 ascends, while one at 15 only re-arms until 19.
        /// </summary>
        private void TryAscend()
        {
            if (Prestige.CoresFor(G.Wave) <= 0) { Info(Loc.T("asc.needwave")); return; }
            if (!Armed) { armedUntil = Time.unscaledTime + 4f; return; }
            armedUntil = 0f;
            int gain = G.Ascend();
            Info(Loc.T("asc.done") + "  +" + gain + " " + Loc.T("asc.cores"));
        }

        private void ToggleMutator(Mutator m)
        {
            // Flips the mutator's pending flag and calls Prestige.Save after every toggle.
            Prestige.TogglePending(m.Id);
            Prestige.Save();
        }

        private void BuyHeritage(HeritageNode h)
        {
            // A maxed node and a refused Prestige.Buy each show a message and play the back sound;
            // a successful buy clears any message.
            if (Prestige.Level(h.Id) >= h.MaxLevel) { Info(Loc.T("asc.max")); Sfx.Play(SfxId.MenuBack, 1f, 1f); return; }
            if (!Prestige.Buy(h)) { Info(Loc.T("asc.nocores")); Sfx.Play(SfxId.MenuBack, 1f, 1f); return; }
            Info("");
        }

        /// <summary>
        /// Each message lasts three seconds of unscaled time, counted from the latest call.
        /// </summary>
        private void Info(string text) { message = text; messageUntil = Time.unscaledTime + 3f; }

        public void Open()
        {
            // Refuses to open twice, so prevScale never captures the zero this method sets, and
            // refuses to open over the pause or shop menu.
            if (IsOpen || PauseMenu.IsOpen || ShopMenu.IsOpen) return;
            IsOpen = true;
            prevScale = Time.timeScale;
            Time.timeScale = 0f;
            armedUntil = 0f;
            message = "";
            root.SetActive(true);
            MenuRow.QuietUntil = Time.unscaledTime + 0.1f;
            // Starts on the ascend row when the current wave would earn cores, otherwise on the
            // first heritage row; lastSelected is set too, so Describe has a row from the first
            // frame.
            var sel = Prestige.CoresFor(G.Wave) > 0 ? ascendRow : herRows[0];
            lastSelected = sel.gameObject;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(sel.gameObject);
            Sfx.Play(SfxId.MenuConfirm);
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            Time.timeScale = prevScale;
            IsOpen = false;
            // Lets code that compares ClosedFrame with Time.frameCount tell that this menu closed
            // on the current frame.
            ClosedFrame = Time.frameCount;
        }

        private void Update()
        {
            // While GameHud.Blocking is set, neither opening nor closing is handled.
            if (GameHud.Blocking) return;
            var kb = Keyboard.current; var pad = Gamepad.current;
            // The east button is both the open and the close key; opening also needs endless mode,
            // closing does not.
            bool openPress = GameModes.IsEndless && ((kb != null && kb.pKey.wasPressedThisFrame) || (pad != null && pad.buttonEast.wasPressedThisFrame));
            bool closePress = (kb != null && kb.escapeKey.wasPressedThisFrame) || (pad != null && pad.buttonEast.wasPressedThisFrame);

            // Outside endless the key does nothing; tell the player why.
            if (!IsOpen && !GameModes.IsEndless && !GameHud.Paused && !PauseMenu.IsOpen && !ShopMenu.IsOpen
                && Time.frameCount != ShopMenu.ClosedFrame && Time.frameCount != PauseMenu.ClosedFrame)
                if ((kb != null && kb.pKey.wasPressedThisFrame) || (pad != null && pad.buttonEast.wasPressedThisFrame))
                    GameHud.Instance?.NotifyText(Loc.T("hud.ascend.locked"));

            if (!IsOpen)
            {
                // Besides the press, opening needs the tutorial card hidden, the game unpaused, no
                // other menu open or closed this frame, and both BaseController and GameState
                // instances present.
                if (openPress && !TreeTutorial.CardVisible && !GameHud.Paused && !PauseMenu.IsOpen && !ShopMenu.IsOpen
                    && Time.frameCount != ShopMenu.ClosedFrame && Time.frameCount != PauseMenu.ClosedFrame
                    && BaseController.Instance != null && GameState.Instance != null) Open();
                return;
            }
            // Once open, P, ESC or the east button each close the menu with the back sound.
            if (openPress || closePress) { Sfx.Play(SfxId.MenuBack); Close(); return; }

            var es = EventSystem.current;
            if (es != null)
            {
                // Restores the remembered row when nothing is selected and that row is still
                // active; otherwise records whatever is selected.
                if (es.currentSelectedGameObject == null && lastSelected != null && lastSelected.activeInHierarchy) es.SetSelectedGameObject(lastSelected);
                else if (es.currentSelectedGameObject != null) lastSelected = es.currentSelectedGameObject;
            }
            // Moving off the ascend row disarms the confirmation, so coming back needs two presses
            // again.
            if (lastSelected != ascendRow.gameObject) armedUntil = 0f;

            coresLabel.text = Loc.T("asc.cores") + ": " + Prestige.Cores;
            // The card text goes blank once messageUntil passes, and FitCard then sizes the card
            // to that text.
            infoLabel.text = Time.unscaledTime < messageUntil ? message : "";
            UiKit.FitCard(infoCard, infoLabel, 1500f, 300f);
            detail.text = Describe();
            UiKit.FitCard(detailCard, detail, 780f, 420f);
        }

        /// <summary>
        /// Rows are matched to Prestige entries by index, which holds because Build created them in
        /// the same order as Prestige.Mutators and Prestige.Heritage.
        /// </summary>
        private string Describe()
        {
            var go = lastSelected;
            var sb = new StringBuilder();
            if (go == ascendRow.gameObject)
            {
                int gain = Prestige.CoresFor(G.Wave);
                sb.AppendLine(Loc.T("asc.go")).AppendLine();
                sb.AppendLine(Loc.T("asc.what")).AppendLine();
                // Best shows the larger of the stored best and the current wave, so a run past the
                // record shows its live wave.
                sb.AppendLine(Loc.T("asc.wave") + ": " + G.Wave + "     " + Loc.T("asc.best") + ": " + Mathf.Max(Prestige.BestWave, G.Wave));
                sb.AppendLine(gain > 0 ? Loc.T("asc.gain") + ": +" + gain + " " + Loc.T("asc.cores") : Loc.T("asc.needwave"));
                sb.AppendLine(Loc.T("asc.count") + ": " + Prestige.Ascensions);
                return sb.ToString();
            }
            for (int i = 0; i < mutRows.Length; i++)
                if (go == mutRows[i].gameObject)
                {
                    var m = Prestige.Mutators[i];
                    sb.AppendLine(Loc.T(m.NameKey)).AppendLine();
                    sb.AppendLine(Loc.T(m.DescKey)).AppendLine();
                    sb.AppendLine(Loc.T("asc.nextrun") + ": " + (Prestige.IsPending(m.Id) ? Loc.T("asc.on") : Loc.T("asc.off")));
                    // The bonus prints with two decimals, so 1.5 reads "x1.50".
                    sb.AppendLine(Loc.T("asc.bonus") + ": x" + Prestige.PendingBonus().ToString("0.00"));
                    return sb.ToString();
                }
            for (int i = 0; i < herRows.Length; i++)
                if (go == herRows[i].gameObject)
                {
                    var h = Prestige.Heritage[i];
                    int lvl = Prestige.Level(h.Id);
                    sb.AppendLine(Loc.T(h.NameKey)).AppendLine();
                    sb.AppendLine(Loc.T(h.DescKey)).AppendLine();
                    sb.AppendLine(Loc.T("asc.level") + ": " + lvl + " / " + h.MaxLevel);
                    sb.AppendLine(lvl >= h.MaxLevel ? Loc.T("asc.max") : Loc.T("asc.cost") + ": " + h.Cost(lvl) + " " + Loc.T("asc.cores") + "  (" + Loc.T("asc.have") + " " + Prestige.Cores + ")");
                    return sb.ToString();
                }
            // A selection matching no row yields empty detail text.
            return "";
        }
    }
}
