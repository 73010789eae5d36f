/*
 * Runs an eight-page first-run guide card unless PlayerPrefs already records it as done, in which
 * case Awake disables the component before anything is built. Refresh fills each page from a
 * localization key, and Update re-lays the card, publishes the static CardVisible and Freezing
 * flags, reads paging and skip input, then polls game state so the shop, placing and upgrading
 * pages advance by themselves. Placement is detected against the module count Enter snapshots on
 * each page change.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Perimetro.Core;
using Perimetro.Gameplay;

namespace Perimetro.UI
{
    /// <summary>
    /// First-run guide card, bottom-center of the screen. Some steps advance when their trigger happens (the shop
    /// opens, a module is placed, an upgrade is bought); arrows or the dpad page through, backspace or a
    /// right-stick click skips. The card hides while the pause menu is open.
    /// </summary>
    public class Tutorial : MonoBehaviour
    {
        private const string DoneKey = "perimetro.tutorial.done";
        private const float BodyTop = 78f;
        private const float BodyGap = 26f;
        private const float NavH = 68f;
        private const float W = 860f;
        private const float H = 336f;
        private const float ShopCardW = 560f;
        /// <summary>
        /// Page indices into Keys; End names the same index as Boss, the last page.
        /// </summary>
        private const int Intro = 0, OpenShop = 1, PlaceModule = 2, Neighbors = 3, Upgrade = 4, Turn = 5, Speed = 6, Boss = 7, End = 7;
        private static readonly string[] Keys = { "tut.intro", "tut.shop", "tut.place", "tut.neighbors", "tut.upgrade", "tut.turn", "tut.speed", "tut.boss" };

        private int step;
        private float stepStart;
        /// <summary>
        /// Module total captured on entering a page, the baseline for the placement checks in
        /// Update.
        /// </summary>
        private int modulesAtStart;
        private GameObject root;
        private RectTransform card;
        private Text title, count;
        private HintFlow flow;
        private HintBar nav;
        private string bodyMarkup = "";

        public static bool CardVisible { get; private set; }
        public static bool Freezing { get; private set; }

        /// <summary>Forget that the tutorial was completed, so it runs again on the next scene.</summary>
        public static void Reset()
        {
            // The next Awake then reads the default 0 and runs the tutorial again.
            PlayerPrefs.DeleteKey(DoneKey);
            PlayerPrefs.Save();
        }

        private void Awake()
        {
            // Disabling stops Update, so no card is built and the static flags are never set.
            if (PlayerPrefs.GetInt(DoneKey, 0) == 1) { enabled = false; return; }
            Build();
            Loc.Changed += Refresh;
            InputHints.Changed += Refresh;
            Enter(Intro);
        }

        private void OnDestroy()
        {
            Loc.Changed -= Refresh;
            InputHints.Changed -= Refresh;
            CardVisible = false;
            Freezing = false;
        }

        private void Build()
        {
            root = new GameObject("TutorialCanvas", typeof(RectTransform));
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

            nav = HintBar.Create(img.rectTransform, "Nav", "tut.nav", 28, TextAnchor.LowerRight, new Color(0.62f, 0.62f, 0.66f));
            UiKit.Place(nav.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 10f), new Vector2(800f, 56f));
        }

        private static int TotalModules()
        {
            // Returns 0 when there is no base, otherwise the sum of the counts for every
            // ModuleType value.
            BaseController b = BaseController.Instance;
            if (b == null) return 0;
            int n = 0;
            foreach (ModuleType t in System.Enum.GetValues(typeof(ModuleType))) n += b.Count(t);
            return n;
        }

        private static bool AnyUpgrade()
        {
            // True as soon as any side's module is above level 0 or GameState holds any tree node;
            // false when neither singleton exists.
            BaseController b = BaseController.Instance;
            GameState s = GameState.Instance;
            if (b != null)
                for (int i = 0; i < b.Sides; i++)
                {
                    SlotModule sm = b.ModuleAt(i);
                    if (sm != null && sm.Lvl > 0) return true;
                }
            if (s != null)
                foreach (UpgradeNode n in UpgradeTree.Nodes)
                    if (s.Has(n.Id)) return true;
            return false;
        }

        // ---------------- flow ----------------

        private void Enter(int s)
        {
            step = s;
            stepStart = Time.unscaledTime;
            // Re-taken on every page change, e.g. 3 modules on entering the shop page, one placed
            // makes 4 and the page advances.
            modulesAtStart = TotalModules();
            Refresh();
        }

        private void Refresh()
        {
            // Events can call Refresh after Finish has destroyed the canvas.
            if (root == null) return;
            string k = Keys[Mathf.Clamp(step, 0, Keys.Length - 1)];
            // Without the upgrade tree the upgrade and boss pages use variant keys, e.g.
            // "tut.boss" becomes "tut.boss.fifty" and its title "tut.boss.fifty.title".
            if (!GameModes.TreeAllowed && (k == "tut.upgrade" || k == "tut.boss"))
                k += ".fifty";
            title.text = Loc.T(k + ".title");
            bodyMarkup = InputHints.T(k);
            // Always counted against all eight keys, e.g. "5 / 8" on the upgrade page.
            count.text = (step + 1) + " / " + Keys.Length;
            nav.SetKey("tut.nav");
        }

        private void Finish()
        {
            PlayerPrefs.SetInt(DoneKey, 1);
            PlayerPrefs.Save();
            Destroy(root);
            CardVisible = false;
            Freezing = false;
            enabled = false;
        }

        // ---------------- per-frame ----------------

        private void Update()
        {
            // Covers the canvas being destroyed elsewhere; dropping the flags keeps the tree tour
            // from waiting on a card that is gone.
            if (root == null) { CardVisible = false; Freezing = false; return; }   // scene rebooted
            bool pauseOn = PauseMenu.IsOpen || AscendMenu.IsOpen; // the ascension banner is an overlay too
            if (root.activeSelf == pauseOn) root.SetActive(!pauseOn);
            // False while the shop is open although the card is still drawn in the corner.
            CardVisible = !pauseOn && !ShopMenu.IsOpen;
            Freezing = !pauseOn;

            // While the shop is open the card narrows and moves to the top-right corner.
            bool shopOpen = ShopMenu.IsOpen;
            float bw = shopOpen ? ShopCardW : W;
            title.rectTransform.sizeDelta = new Vector2(bw - 190f, 44f);
            flow.Set(bodyMarkup, bw - 60f);
            // Body height with a 60-unit floor, e.g. a 164-unit body gives 78 + 164 + 26 + 68 =
            // 336, the built height; an empty body gives 232.
            float th = Mathf.Max(60f, flow.Height);
            nav.rectTransform.sizeDelta = new Vector2(bw - 60f, 56f);
            card.sizeDelta = new Vector2(bw, BodyTop + th + BodyGap + NavH);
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

            // Layout still updates while paused or blocked, but no input or progress check runs.
            if (pauseOn || GameHud.Blocking) return;
            if ((Keyboard.current != null && Keyboard.current.backspaceKey.wasPressedThisFrame)
                || (Gamepad.current != null && Gamepad.current.rightStickButton.wasPressedThisFrame)) { Finish(); return; }
            if (!ShopMenu.IsOpen) // the open shop owns the arrows
            {
                bool prev = Keyboard.current != null && Keyboard.current.leftArrowKey.wasPressedThisFrame
                            || Gamepad.current != null && Gamepad.current.dpad.left.wasPressedThisFrame;
                bool next = Keyboard.current != null && Keyboard.current.rightArrowKey.wasPressedThisFrame
                            || Gamepad.current != null && Gamepad.current.dpad.right.wasPressedThisFrame;
                if (next)
                {
                    // Next on the last page (8 / 8) finishes instead of advancing.
                    if (step >= Keys.Length - 1) { Finish(); return; }
                    Enter(step + 1);
                    return;
                }
                if (prev && step > 0) { Enter(step - 1); return; }
            }
            // Runs after paging, which returns on a page change, so a manual turn wins in the same
            // frame; unlisted pages advance only by paging.
            switch (step)
            {
                case OpenShop:
                    // Opening the shop moves on to placing; a module placed without the shop open
                    // skips the placing page.
                    if (ShopMenu.IsOpen) Enter(PlaceModule);
                    else if (TotalModules() > modulesAtStart) Enter(Neighbors);
                    break;
                case PlaceModule:
                    if (TotalModules() > modulesAtStart) Enter(Neighbors);
                    break;
                // Any bought upgrade, a module level or a tree node, moves on to the turn page.
                case Upgrade:
                    if (AnyUpgrade()) Enter(Turn);
                    break;
            }
        }
    }
}
