/*
 * Shows a paged tour card for the upgrade tree once the static Pending flag is raised, by other
 * code or by Awake in endless mode when the endless tour is unfinished. Update waits until neither
 * the HUD nor the main Tutorial card is in the way, then Begin builds a private canvas and Enter
 * and Refresh fill it for the current page. Each later frame re-lays the card, publishes the
 * static Freezing and CardVisible flags and reads keyboard and gamepad input to page or skip,
 * until Finish records completion in PlayerPrefs and removes the canvas.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Perimetro.Core;
using Perimetro.Gameplay;

namespace Perimetro.UI
{
    /// <summary>
    /// First-visit tour of the upgrade tree: two pages, or the full set in endless mode (with endless variants of
    /// the first and last page). Starts once Pending is set and the main tutorial card is not showing. Arrows,
    /// enter, dpad, south button or a right-stick sweep page through; backspace or a right-stick click skips.
    /// </summary>
    public class TreeTutorial : MonoBehaviour
    {
        public const string DoneKey = "perimetro.treetutorial.done";
        public const string EndlessDoneKey = "perimetro.treetutorial.endless.done";
        /// <summary>
        /// Layout sizes in canvas units against the 1920x1080 reference; H is only the built card
        /// height, since Update recomputes the height from the body every frame.
        /// </summary>
        private const float BodyTop = 78f, BodyGap = 26f, NavH = 68f, W = 860f, H = 292f;
        private const float ShopCardW = 560f;
        private const int Open = 0, Node = 1, Ascend = 2, Heritage = 3, Endless = 4;
        private static readonly string[] Keys = { "tt.open", "tt.node", "tt.ascend", "tt.heritage", "tt.endless" };
        /// <summary>
        /// Static, so it can be raised before this component begins; Begin clears it.
        /// </summary>
        public static bool Pending;          // set to request the tour
        public static bool UnlockAtWaveEnd;
        /// <summary>
        /// Pages shown: all five in endless mode, otherwise only the first two.
        /// </summary>
        private static int Count => GameModes.IsEndless ? Keys.Length : 2;
        /// <summary>
        /// Clamps the step into the array and adds ".e" to the first and last page in endless mode,
        /// e.g. step 0 gives "tt.open.e", step 1 "tt.node", step 9 clamps to "tt.endless.e".
        /// </summary>
        private static string KeyFor(int s) => Keys[Mathf.Clamp(s, 0, Keys.Length - 1)]
            + (GameModes.IsEndless && (s == Open || s == Endless) ? ".e" : "");
        public static bool Freezing { get; private set; }
        public static bool CardVisible { get; private set; }

        private int step;
        private float stepStart;
        private bool active;
        private GameObject root;
        private RectTransform card;
        private Text title, count;
        private HintFlow flow;
        private HintBar nav;

        private void Awake()
        {
            Loc.Changed += Refresh;
            InputHints.Changed += Refresh;
            if (GameModes.Current == GameMode.Endless && PlayerPrefs.GetInt(EndlessDoneKey, 0) == 0)
                Pending = true;
        }

        private void OnDestroy()
        {
            Loc.Changed -= Refresh;
            InputHints.Changed -= Refresh;
            Freezing = false;
            CardVisible = false;
            Pending = false;
            UnlockAtWaveEnd = false;
        }

        private void Build()
        {
            root = new GameObject("TreeTutorialCanvas", typeof(RectTransform));
            var cv = root.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceCamera;
            cv.worldCamera = Camera.main;
            cv.planeDistance = 5f;
            cv.sortingOrder = 150;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            var img = UiKit.Card((RectTransform)root.transform, "Card");
            UiKit.Place(img.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(W, H));
            card = img.rectTransform;

            title = UiKit.Label(img.rectTransform, "Title", "", 34, TextAnchor.UpperLeft, UiTheme.Cyan);
            UiKit.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(BodyGap, -16f), new Vector2(670f, 44f));
            flow = HintFlow.Create(img.rectTransform, "Body", 34, UiTheme.Ice);
            UiKit.Place(flow.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(BodyGap, -BodyTop), new Vector2(800f, 170f));
            count = UiKit.Label(img.rectTransform, "Count", "", 28, TextAnchor.UpperRight, UiTheme.IceDim);
            UiKit.Place(count.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24f, -18f), new Vector2(150f, 40f));

            nav = HintBar.Create(img.rectTransform, "Nav", "tt.nav", 28, TextAnchor.LowerRight, new Color(0.62f, 0.62f, 0.66f));
            UiKit.Place(nav.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 10f), new Vector2(800f, 56f));
        }

        /// <summary>
        /// Localized markup cached by Refresh; Update lays it out every frame at the width the
        /// current card layout allows.
        /// </summary>
        private string bodyMarkup = "";

        private void Begin()
        {
            // Cleared first so Update does not call Begin again; Build must come before Enter
            // because Refresh does nothing while there is no root or the tour is inactive.
            Pending = false;
            Build();
            active = true;
            Enter(0);
        }

        // ---------------- flow ----------------

        private void Enter(int s)
        {
            step = s;
            stepStart = Time.unscaledTime;
            Refresh();
        }

        private void Refresh()
        {
            // Language or hint changes can arrive before Begin or after Finish, when there is
            // nothing to fill.
            if (!active || root == null) return;
            string k = KeyFor(step);
            title.text = Loc.T(k + ".title");
            bodyMarkup = InputHints.T(k);
            count.text = (step + 1) + " / " + Count;
            nav.SetKey("tt.nav");
        }

        private void Finish()
        {
            // The general flag is always written; the endless flag, which Awake checks, only when
            // finishing in endless mode.
            PlayerPrefs.SetInt(DoneKey, 1);
            if (GameModes.IsEndless) PlayerPrefs.SetInt(EndlessDoneKey, 1);
            PlayerPrefs.Save();
            if (root != null) Destroy(root);
            active = false;
            Freezing = false;
            CardVisible = false;
        }

        // ---------------- per-frame ----------------

        private void Update()
        {
            // Idle until requested, and then only once the HUD is not blocking and the main
            // tutorial neither shows its card nor freezes, so the two cards never start together.
            if (!active) { if (Pending && !GameHud.Blocking && !Tutorial.CardVisible && !Tutorial.Freezing) Begin(); return; }
            if (root == null) { active = false; Freezing = false; CardVisible = false; return; }   // scene rebooted
            bool pauseOn = PauseMenu.IsOpen || AscendMenu.IsOpen; // the ascension banner is an overlay too
            // Toggles only on a mismatch, hiding the canvas under either overlay and showing it
            // again afterwards.
            if (root.activeSelf == pauseOn) root.SetActive(!pauseOn);
            // Reported false while the shop is open even though the card stays drawn in the
            // corner.
            CardVisible = !pauseOn && !ShopMenu.IsOpen;
            Freezing = !pauseOn;

            // While the shop is open the card narrows and moves to the top-right corner.
            bool shopOpen = ShopMenu.IsOpen;
            float bw = shopOpen ? ShopCardW : W;
            title.rectTransform.sizeDelta = new Vector2(bw - 190f, 44f);
            flow.Set(bodyMarkup, bw - 60f);
            nav.rectTransform.sizeDelta = new Vector2(bw - 60f, 56f);
            // Height follows the wrapped body with a 60-unit floor, e.g. a 120-unit body gives 78
            // + 120 + 26 + 68 = 292, the built height, and a 40-unit body still gives 232.
            card.sizeDelta = new Vector2(bw, BodyTop + Mathf.Max(60f, flow.Height) + BodyGap + NavH);
            if (shopOpen)
            {
                card.anchorMin = card.anchorMax = card.pivot = new Vector2(1f, 1f);
                card.anchoredPosition = new Vector2(-30f, -112f);
            }
            else
            {
                card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0f);
                card.anchoredPosition = new Vector2(0f, 12f);
            }

            // Layout above still runs while paused or blocked, but no input is read.
            if (pauseOn || GameHud.Blocking) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            if ((kb != null && kb.backspaceKey.wasPressedThisFrame)
                || (pad != null && pad.rightStickButton.wasPressedThisFrame)) { Finish(); return; }

            // && binds tighter than ||, so each device's null check guards only its own presses.
            bool left = kb != null && kb.leftArrowKey.wasPressedThisFrame || pad != null && pad.dpad.left.wasPressedThisFrame;
            bool right = kb != null && (kb.rightArrowKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) || pad != null && (pad.dpad.right.wasPressedThisFrame || pad.buttonSouth.wasPressedThisFrame);
            // Sweeping the right stick turns the page — latched, so holding it doesn't turn a page per frame.
            if (pad != null)
            {
                float sx = pad.rightStick.x.ReadValue();
                // Hysteresis: the latch releases under 0.35 and fires only past 0.7, so pushing to
                // 0.8 turns one page and holding it turns no more until the stick recentres.
                if (Mathf.Abs(sx) < 0.35f) stickLatch = false;
                else if (!stickLatch && Mathf.Abs(sx) > 0.7f) { stickLatch = true; if (sx < 0f) left = true; else right = true; }
            }
            if (right)
            {
                // Moving forward from the last page ends the tour, e.g. with two pages, right on
                // page 2 calls Finish.
                if (step >= Count - 1) { Finish(); return; }
                Enter(step + 1);
                return;
            }
            if (left && step > 0) { Enter(step - 1); return; }
        }

        private bool stickLatch;
    }
}
