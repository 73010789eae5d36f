/*
 * Builds a heads-up display in code and, each frame, reads the game state and the base to refresh
 * the wave, coin, health, speed and build texts, sending keyboard and gamepad presses to speed
 * control and build actions. A blocking mode freezes time when one of these happens: the wave
 * spawner enters an intermission, a new defeat time appears, a boss or elite intro is waiting, or
 * one of the static pending flags is set. While blocking, only card picks and a close key are
 * read, and a popup describes the event. Update runs everything in a fixed order: blocking
 * detection, input, time scale, panel texts, popup, hint column and build card. Blocking, Paused
 * and BlockClosedFrame are public statics, so they outlive the instance. The ids of intros already
 * presented are stored in PlayerPrefs so that their long text is shown only once across sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Perimetro.UI
{
    /// <summary>Partida: cartel operacional, tarjetas de mejora y modo modal ante decisiones.</summary>
    public class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake before the HUD is built. If several instances exist, this refers to
        /// the last one to wake.
        /// </summary>
        public static GameHud Instance { get; private set; }
        /// <summary>La partida está detenida esperando una decisión del jugador.</summary>
        public static bool Blocking { get; private set; }
        /// <summary>Pausa manual del jugador.</summary>
        public static bool Paused { get; private set; }
        /// <summary>Frame en que se cerró el último bloqueo.</summary>
        public static int BlockClosedFrame = -1;
        /// <summary>
        /// Root of the whole canvas. Update switches it off while a menu or tutorial card is open,
        /// which hides every HUD element in one call.
        /// </summary>
        GameObject root;
        /// <summary>
        /// These five labels are rewritten every frame in Update from GameState and BaseController.
        /// They are never cached, so they always match the current values.
        /// </summary>
        Text wave;
        Text coins;
        Text baseText;
        Text sides;
        Text speed;
        /// <summary>
        /// Row that shows the selected slot number, followed by its module name and level, or the
        /// empty-slot text from FaceInfo.
        /// </summary>
        HintBar faceBar;

        // Zona de construcción: tarjeta de piezas a la derecha, estadísticas a la izquierda
        // y referencia fija abajo; el centro de pantalla queda libre para el juego.
        static readonly Color Grey = UiTheme.IceDim;
        static readonly Color Panel = new Color(0.055f, 0.055f, 0.063f, 0.70f);
        /// <summary>
        /// Intro ids already presented in the current blocking popup. When the popup is rebuilt
        /// during the same pause, those intros keep their full text instead of dropping to a
        /// one-line reminder. The set is cleared when blocking ends.
        /// </summary>
        readonly System.Collections.Generic.HashSet<string> shownIntros = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Intro ids claimed by the latest BuildPopup call. They are written to PlayerPrefs only
        /// after popup.Show runs, so a popup that ends up hidden marks nothing as seen.
        /// </summary>
        readonly List<string> pendingIntros = new List<string>();
        /// <summary>
        /// Speed the player chose, kept between 1 and MaxSpeed. Pause, blocking and tutorial
        /// freezes set Time.timeScale to 0 without touching this value, so play resumes at the
        /// chosen speed.
        /// </summary>
        float lastSpeed = 1f;
        /// <summary>
        /// Left panel. Update recomputes its height each frame depending on whether the selected
        /// slot is empty.
        /// </summary>
        RectTransform panelRt;
        /// <summary>
        /// The order is shared by several parallel structures. Index i drives cost row i, the
        /// letter at position i of "QWERTY", the keyboard build keys in HandleBuildInput and the
        /// gamepad cursor padType.
        /// </summary>
        static readonly ModuleType[] KeyTypes = { ModuleType.Cannon, ModuleType.Shield, ModuleType.Collector, ModuleType.Laser, ModuleType.Mortar, ModuleType.Slower };
        /// <summary>
        /// Indexed by i in the cost rows but by (int)m.Type in FaceInfo. The entries must therefore
        /// follow both the KeyTypes order and the numeric values of ModuleType.
        /// </summary>
        static readonly string[] ModuleNames = { "module.cannon", "module.shield", "module.collector", "module.laser", "module.mortar", "module.slower" };
        /// <summary>
        /// Shows the refund for removing the selected module. Hidden while the slot is empty.
        /// </summary>
        HintBar removeBar;
        HintBar pauseBar;
        HintBar sideBar;       // compra de lado
        HintBar upgradeBar;    // mejora de la pieza seleccionada
        /// <summary>
        /// Gamepad hint for choosing a module. Placed just under the last cost row and shown only
        /// when a gamepad is in use and the slot is empty.
        /// </summary>
        RectTransform padPickHint;      // pick de torreta del mando (al final del bloque de costes)
        /// <summary>
        /// One name bar and one price label per KeyTypes entry. They occupy the same vertical space
        /// as the upgrade and remove rows, which is possible because the two groups are never
        /// visible at the same time.
        /// </summary>
        HintBar[] costNames;   // nombre izquierda + coste derecha por torreta disponible
        Text[] costValues;
        /// <summary>
        /// Also used as the height of the wave label. The row tops sit at -364 - i * 58, so the
        /// sixth row starts at -654 and ends at -712.
        /// </summary>
        const float CostRowH = 58f;     // alto de cada fila de coste.
        const float SpeedShift = 48f;
        // Instrucciones simplificadas en una columna ordenada por prioridad.
        RectTransform hintCol;
        // Columna opcional arriba a la izquierda.
        RectTransform topHintCol;
        HintBar[] topHintRows;
        /// <summary>
        /// Fixed pool of instruction rows. UpdateHint fills the first rows with text and gives the
        /// rest an empty string.
        /// </summary>
        HintBar[] hintRows;
        /// <summary>
        /// Size of the instruction pool. Any hint past this count would not be shown.
        /// </summary>
        const int HintRowCount = 7;
        /// <summary>
        /// The bar's anchors start full width and its pivot is on the left. Update shrinks
        /// anchorMax.x to the health fraction, so the fill shrinks toward the left edge.
        /// </summary>
        RectTransform hpFill;
        /// <summary>
        /// Starts with anchorMax.x at 0, so the bar is empty until Update sets it to speed divided
        /// by MaxSpeed.
        /// </summary>
        RectTransform speedFill;
        Image hpFillImage;

        /// <summary>
        /// Text of the temporary notice and the Time.unscaledTime at which it expires. Unscaled
        /// time lets a notice run out even while the time scale is 0 during a pause or block.
        /// </summary>
        string noteText;
        float noteUntil;
        Image noteCard;      // aviso temporal (p.ej. torreta no disponible aun)
        Text noteLabel;

        Image buildCard;       // columna derecha: construir/mejorar/desmontar por separado
        Image actionCard;      // columna inferior derecha: lado y modos de control
        /// <summary>
        /// One bar per KeyTypes entry, but FillColumn fills them from whatever row list
        /// UpdateBuildCard passes in.
        /// </summary>
        HintBar[] buildRows;
        HintBar[] actionRows;
        /// <summary>
        /// Size of the actionRows pool. FillColumn writes at most this many rows, so any further
        /// rows in the list are not shown.
        /// </summary>
        const int ActionRowCount = 5;
        /// <summary>
        /// Row height shared by every HintBar list. BuildGap is the left inset of the panel
        /// contents, and BuildEdge is the margin from the screen edges.
        /// </summary>
        const float BuildRowH = 74f;
        const float BuildGap = 22f;
        const float BuildEdge = 10f;
        /// <summary>
        /// Index into KeyTypes. D-pad up and down move it and wrap it within 0 to 5. Gamepad A
        /// builds the module at this index.
        /// </summary>
        int padType;                    // torreta seleccionada con la cruceta
        // ---- Bloqueo por decisión ----
        /// <summary>Victoria pendiente: su popup aparece la próxima vez que se comprueba el bloqueo.</summary>
        public static bool VictoryPending;
        /// <summary>La demo llegó a su tope: aviso y vuelta al menú.</summary>
        public static bool DemoEndPending;
        /// <summary>Partida cargada: su popup se lanza desde Update, donde ya existe.</summary>
        public static bool LoadedPending;
        /// <summary>
        /// Set together with Blocking in DetectBlocking. When several events arrive in the same
        /// frame, the last check wins. For example, a loaded game (4) overrides a demo end (6),
        /// which overrides a victory (3).
        /// </summary>
        int blockKind;          // 1 descanso, 2 derrota, 3 logro, 4 cargada, 5 jefe, 6 fin de demo, 7 élite
        /// <summary>
        /// Intermission flag from the previous frame. Only the frame where an intermission starts
        /// opens the rest popup.
        /// </summary>
        bool prevInter;
        /// <summary>
        /// The first DetectBlocking call records the current LastDefeatTime as the baseline. A
        /// defeat recorded before this HUD existed therefore does not open a popup.
        /// </summary>
        bool defeatInit;
        float defeatSeen;
        /// <summary>
        /// Created once in Build and reused for every blocking popup. Between blocks it is only
        /// hidden, not recreated.
        /// </summary>
        PopupWindow popup;
        /// <summary>
        /// Figures for the right side of the rest-summary stats, one per line. BuildPopup resets
        /// this every call, and the value is part of the popup signature.
        /// </summary>
        string popupValues = "";
        /// <summary>
        /// Upper limit for game speed. It is also the divisor for the speed bar fill and the
        /// segment count of both the health and speed bars.
        /// </summary>
        public const int MaxSpeed = 10;
        /// <summary>
        /// True after the right stick has triggered a rotation. It is released only when the stick
        /// returns near the centre.
        /// </summary>
        bool stickLatch;   // gatillo digital del stick de la torreta (mando)
        /// <summary>
        /// Size of the D-pad icon in reference pixels. The pick label is offset 86 px so that it
        /// sits to the right of the icon.
        /// </summary>
        const float DpadIconSize = 70f;
        // ---- Popups persistentes con seen-list ----
        const string SeenKey = "perimetro.seen.intros";
        /// <summary>
        /// Concatenation of every value the popup shows. When it matches and the popup is visible,
        /// Show is skipped. It is reset to "" whenever the popup is hidden, so the next block
        /// always calls Show.
        /// </summary>
        string popupSig = "";
        PopupWindow.IconSpec[] popupIcons;   // iconos en fila del popup
        PopupWindow.Columns popupCols;       // columnas del popup de descanso
        /// <summary>
        /// Any side count at or above Economy.CircleSides uses the "circle" key. Otherwise the
        /// number is used, so 5 sides looks up "enemy.name.5".
        /// </summary>
        static string EnemyName(int sides) => Perimetro.Core.Loc.T("enemy.name." +
            (sides >= Economy.CircleSides ? "circle" : sides.ToString()));

        void OnDestroy()
        {
            // The static flags outlive this object. Clearing Blocking and Paused keeps a later
            // scene from starting blocked or paused.
            Blocking = false;   // nunca queda la partida congelada si el HUD se destruye
            Paused = false;
            // The popup is constructed with new rather than created under root, so it gets its own
            // Destroy call.
            if (popup != null) popup.Destroy();
        }

        // ------------------------------ Bloqueo ------------------------------

        void DetectBlocking(GameState gs, WaveSpawner spawner)
        {
            // Runs only on the first call, so the baseline is the defeat time at the moment this
            // HUD starts watching.
            if (!defeatInit) { defeatInit = true; defeatSeen = gs.LastDefeatTime; }
            // Without a spawner there is never an intermission, so kind 1 cannot open.
            bool inter = spawner != null && spawner.InIntermission;
            // El tutorial disfraza sus fases de hueco: no debe abrir la tarjeta de monedas encima.
            if (inter && !prevInter && !Tutorial.Freezing && !TreeTutorial.Freezing) { Blocking = true; blockKind = 1; }
            // Updated even when a tutorial suppressed the popup. That consumes the rising edge, so
            // an intermission that starts during a tutorial freeze never opens a rest popup later.
            prevInter = inter;
            // Any change in LastDefeatTime counts as a new defeat. Approximately is used because
            // the value is a float time.
            if (!Mathf.Approximately(gs.LastDefeatTime, defeatSeen))
            {
                defeatSeen = gs.LastDefeatTime;
                Blocking = true; blockKind = 2;
            }
            // Pausa de oleada: presentar lo que viene ANTES de que cruce el anillo.
            if (spawner != null && spawner.IntroWaiting && !Blocking)
            { Blocking = true; blockKind = Economy.IsBossWave(gs.Wave) ? 5 : 7; }
            // The pending flags are one-shot. Each is cleared as soon as it is turned into a
            // block, so setting one again later opens a new popup.
            if (VictoryPending) { VictoryPending = false; Blocking = true; blockKind = 3; }
            if (DemoEndPending) { DemoEndPending = false; Blocking = true; blockKind = 6; }
            // Marking the intermission as already seen stops a game loaded during an intermission
            // from also raising a rest popup on the next frame.
            if (LoadedPending) { LoadedPending = false; Blocking = true; blockKind = 4; prevInter = true; }
        }

        // Tarjeta 1/2/3 de recompensa: teclado numérico o botones X/Y/B.
        static int CardPressed()
        {
            // Returns the card index 0 to 2, or -1 if nothing was pressed. The keyboard is checked
            // first and the lowest index wins, so pressing 1 and 3 together picks card 0.
            var kb = Keyboard.current; var pad = Gamepad.current;
            if (kb != null)
            {
                if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame) return 0;
                if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame) return 1;
                if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame) return 2;
            }
            if (pad != null)
            {
                // These face buttons also remove modules in HandleBuildInput. That handler is not
                // called while blocking, so a card pick never removes a module.
                if (pad.buttonWest.wasPressedThisFrame) return 0;   // X
                if (pad.buttonNorth.wasPressedThisFrame) return 1;  // Y
                if (pad.buttonEast.wasPressedThisFrame) return 2;   // B
            }
            // -1 tells Update to fall through to the close-key check.
            return -1;
        }

        static bool ClosePressed()
        {
            var kb = Keyboard.current; var pad = Gamepad.current;
            // Enter, keypad Enter or gamepad A close the popup. Like the other presses, this is
            // true only on the frame the button goes down.
            return (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                || (pad != null && pad.buttonSouth.wasPressedThisFrame);   // A: cerrar
        }

        // ------------------------------ Construcción ------------------------------

        void Awake()
        {
            // Instance is set before Build, so the reference exists while the UI is being created.
            Instance = this;
            Build();
        }

        // Construido sin prefab: las barras son Images cuyo ancho se ajusta con anchors.
        void Build()
        {
            // The whole canvas hierarchy is created in code. Every later lookup uses the fields
            // assigned here.
            root = new GameObject("HudCanvas", typeof(RectTransform));
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            // Camera.main is read once, in Awake. In ScreenSpaceCamera mode with planeDistance 5,
            // the canvas is drawn in front of that camera.
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 5f;
            // A sorting order of 60 draws the HUD above canvases with a lower order.
            canvas.sortingOrder = 60;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference and a match value of 0.5, scaling blends width and
            // height. Every offset below is in these reference units.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            // The raycaster lets UI elements receive pointer events. Decorative pieces below turn
            // raycastTarget off so they do not catch them.
            root.AddComponent<GraphicRaycaster>();
            var r = (RectTransform)root.transform;

            Image panel = UiKit.Block(r, "Panel", Color.clear);
            panel.raycastTarget = false;
            // Anchored to the top-left corner at 24, -24. The 540x340 size is only a starting
            // point because Update overwrites sizeDelta every frame.
            UiKit.Place(panel.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(24, -24), new Vector2(540, 340));
            panelRt = panel.rectTransform;

            // Cartel de la misión: fondo, filete frío y acento.
            RectTransform pt = panel.rectTransform;
            HudFrame statBack = UiKit.Gfx<HudFrame>(pt, "StatBack");
            // The background overhangs the panel by 10 px on the left and rises BuildEdge above
            // its top edge.
            UiKit.Place(statBack.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(-10, BuildEdge), new Vector2(560, 262));
            statBack.Set(true, 0f, 18f, new Color(0.020f, 0.080f, 0.140f, 0.72f));
            HudFrame statLine = UiKit.Gfx<HudFrame>(pt, "StatLine");
            UiKit.Place(statLine.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(-10, BuildEdge), new Vector2(560, 262));
            statLine.Set(false, 2f, 18f, new Color(0.2f, 0.88f, 1f, 0.70f));
            Graphic statAccent = UiKit.Gfx<HudChevrons>(pt, "StatAccent");
            UiKit.Place(statAccent.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -16), new Vector2(26, 18));
            statAccent.color = UiTheme.Orange;

            wave = UiKit.Label(pt, "Wave", "", 44, TextAnchor.UpperLeft, UiTheme.Ice);
            UiKit.Outlined(wave, 1.7f);
            // Rows stack downward from the panel top: wave at -10, coins at -68, health bar at
            // -124, base and sides at -152, speed at -200.
            UiKit.Place(wave.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -10), new Vector2(496, CostRowH));
            coins = UiKit.Label(pt, "Coins", "", 34, TextAnchor.UpperLeft, Palette.Reward);
            UiKit.Outlined(coins, 1.7f);
            UiKit.Place(coins.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -68), new Vector2(496, 46));
            // HP de la base integrado en el mismo cartel.
            Image hpBack = UiKit.Block(pt, "HpBack", new Color(0.04f, 0.12f, 0.2f, 1f));
            hpBack.raycastTarget = false;
            UiKit.Place(hpBack.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -124), new Vector2(496, 20));
            hpFillImage = UiKit.Block(hpBack.rectTransform, "HpFill", UiTheme.Ice);
            hpFillImage.raycastTarget = false;
            hpFill = hpFillImage.rectTransform;
            // With both offsets at zero, the fill follows its anchors exactly. For example, 40 of
            // 100 HP later gives anchorMax.x = 0.4.
            hpFill.anchorMin = Vector2.zero; hpFill.anchorMax = new Vector2(1, 1);
            hpFill.pivot = new Vector2(0, 0.5f);
            hpFill.offsetMin = Vector2.zero; hpFill.offsetMax = Vector2.zero;
            // Barra por bloques en vez de lisa.
            HudSegments hpSegs = UiKit.Gfx<HudSegments>(hpBack.rectTransform, "HpSegments");
            UiKit.Place(hpSegs.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            hpSegs.color = new Color(0.04f, 0.04f, 0.05f, 1f);
            // The health bar is divided into MaxSpeed blocks, ten, the same count as the speed
            // bar, so both bars look alike.
            hpSegs.Count = MaxSpeed;
            hpSegs.Width = 4f;
            // Borde cian alrededor de la barra de HP y la de velocidad, para diferenciarlas del fondo.
            HudFrame hpLine = UiKit.Gfx<HudFrame>(hpBack.rectTransform, "HpLine");
            UiKit.Place(hpLine.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8, 8));
            hpLine.Cut = new[] { false, true, false, true };
            hpLine.Set(false, 1.5f, 9f, new Color(0.2f, 0.88f, 1f, 0.75f));
            baseText = UiKit.Label(pt, "Base", "", 34, TextAnchor.UpperLeft, UiTheme.Ice);
            UiKit.Outlined(baseText, 1.7f);
            UiKit.Place(baseText.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -152), new Vector2(320, 44));
            sides = UiKit.Label(pt, "Sides", "", 34, TextAnchor.UpperRight, Grey);
            UiKit.Outlined(sides, 1.7f);
            UiKit.Place(sides.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-22, -152), new Vector2(190, 44));
            // Indicador de velocidad del cartel general.
            speed = UiKit.Label(pt, "Speed", "", 34, TextAnchor.UpperLeft, UiTheme.Cyan);
            UiKit.Outlined(speed, 1.7f);
            UiKit.Place(speed.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -200), new Vector2(290, 44));
            // Barra de progreso del ritmo, con la misma referencia que el HP.
            Graphic spBack = UiKit.Block(pt, "SpeedBack", new Color(0.04f, 0.12f, 0.2f, 1f));
            spBack.raycastTarget = false;
            UiKit.Place(spBack.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-22, -213), new Vector2(210, 20));
            Image spFillImage = UiKit.Block(spBack.rectTransform, "SpeedFill", UiTheme.Cyan);
            spFillImage.raycastTarget = false;
            speedFill = spFillImage.rectTransform;
            // Unlike the health fill, anchorMax.x starts at 0 here, so the speed bar is empty
            // until the first Update.
            speedFill.anchorMin = Vector2.zero; speedFill.anchorMax = new Vector2(0, 1);
            speedFill.pivot = new Vector2(0, 0.5f);
            speedFill.offsetMin = Vector2.zero; speedFill.offsetMax = Vector2.zero;
            HudSegments spSegs = UiKit.Gfx<HudSegments>(spBack.rectTransform, "SpeedSegments");
            UiKit.Place(spSegs.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            spSegs.color = new Color(0.04f, 0.04f, 0.05f, 1f);
            spSegs.Count = MaxSpeed;
            spSegs.Width = 3f;
            // Mismo borde que el bloque HP.
            HudFrame spLine = UiKit.Gfx<HudFrame>(spBack.rectTransform, "SpeedLine");
            UiKit.Place(spLine.rectTransform, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(8, 8));
            spLine.Cut = new[] { false, true, false, true };
            spLine.Set(false, 1.5f, 9f, new Color(0.2f, 0.88f, 1f, 0.75f));

            // Pieza de la ranura seleccionada y su mejora.
            faceBar = HintBar.Create(pt, "Face", null, 34, TextAnchor.MiddleLeft, UiTheme.Ice);
            // The face row is at -286 and the upgrade row at -364. The remove row, placed later,
            // is at -438, and each step is about one BuildRowH of 74.
            UiKit.Place(faceBar.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -286), new Vector2(520, BuildRowH));
            upgradeBar = HintBar.Create(pt, "Upgrade", null, 34, TextAnchor.MiddleLeft, Palette.Reward);
            UiKit.Place(upgradeBar.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -364), new Vector2(500, BuildRowH));

            // The pause hint sits at the top-right, 10 px from the edge. The side-purchase bar
            // sits below it at -84, which is -10 - BuildRowH.
            pauseBar = HintBar.Create(r, "PauseBar", null, 34, TextAnchor.MiddleRight, Grey);
            pauseBar.CapsLast = true;
            pauseBar.SetKey("hud.hint.pause");
            UiKit.Place(pauseBar.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-10, -10), new Vector2(480, BuildRowH));
            sideBar = HintBar.Create(r, "SideBar", null, 34, TextAnchor.MiddleRight, Grey);
            sideBar.CapsLast = true;
            UiKit.Place(sideBar.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-10, -84), new Vector2(480, BuildRowH));
            // Pick manual con D-Pad del bloque izquierdo.
            padPickHint = UiKit.Rect("PadPickHint", pt);
            // Placed at -364 - 6 * 58 = -712, immediately under the last cost row.
            UiKit.Place(padPickHint, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(BuildGap, -364 - KeyTypes.Length * CostRowH), new Vector2(500, 78));
            BuildDpadIcon(padPickHint, DpadIconSize);
            Text pickLabel = UiKit.LocLabel(padPickHint, "PickLabel", "hud.pickmodule", 28,
                TextAnchor.MiddleLeft, Palette.Reward);
            UiKit.Outlined(pickLabel, 1.7f);
            UiKit.Place(pickLabel.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                new Vector2(0f, 0.5f), new Vector2(86, 0), new Vector2(400, 40));
            padPickHint.gameObject.SetActive(false);      // solo con mando y sin torreta
            removeBar = HintBar.Create(pt, "Remove", null, 34, TextAnchor.MiddleLeft, UiTheme.Ice);
            UiKit.Place(removeBar.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), new Vector2(BuildGap, -438), new Vector2(500, BuildRowH));

            // Coste de cada torreta al pie de la barra (cartel compacto): nombre izq, precio dcha.
            costNames = new HintBar[KeyTypes.Length];
            costValues = new Text[KeyTypes.Length];
            // The name bar and the price label share the same rectangle. One aligns left and the
            // other right, so together they read as a single row.
            for (int i = 0; i < KeyTypes.Length; i++)
            {
                costNames[i] = HintBar.Create(pt, "CostName" + i, null, 28, TextAnchor.MiddleLeft, UiTheme.Ice);
                UiKit.Place(costNames[i].rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(BuildGap, -364 - i * CostRowH), new Vector2(330, CostRowH));
                costValues[i] = UiKit.Label(pt, "CostValue" + i, "", 34, TextAnchor.MiddleRight, UiTheme.Ice);
                UiKit.Outlined(costValues[i], 1.7f);
                UiKit.Place(costValues[i].rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                    new Vector2(BuildGap, -364 - i * CostRowH), new Vector2(330, CostRowH));
            }

            // Built once and reused. BuildPopup fills its contents and UpdateBanner shows or hides
            // it.
            popup = new PopupWindow("PopupWindow");

            // ---- Columna de construcción derecha ----
            buildCard = UiKit.Card(r, "BuildCard");
            buildCard.color = Color.clear;
            // Transform.Find looks up direct children by name. Turning off the stripe, fill and
            // outline leaves only the rows visible on the card.
            buildCard.transform.Find("Stripe").gameObject.SetActive(false);
            buildCard.transform.Find("Fill").gameObject.SetActive(false);
            buildCard.transform.Find("Outline").gameObject.SetActive(false);
            // Anchored to the top-right corner, BuildEdge below the screen edge. FillColumn later
            // resizes it to fit its rows.
            UiKit.Place(buildCard.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(0, -BuildEdge), new Vector2(420, 540));
            buildRows = new HintBar[KeyTypes.Length];
            for (int i = 0; i < buildRows.Length; i++)
            {
                buildRows[i] = HintBar.Create(buildCard.rectTransform, "BuildRow" + i, null, 34, TextAnchor.MiddleRight, UiTheme.Ice);
                buildRows[i].CapsLast = true;
                // The anchors span the full width, so rows stretch with the card. A 26 px left
                // inset and -36 width leave margins, and row i starts at -12 - i * 74.
                UiKit.Place(buildRows[i].rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(26f, -12f - i * BuildRowH), new Vector2(-36f, BuildRowH));
            }

            // ---- Columna inferior derecha: lado y modos ----
            actionCard = UiKit.Card(r, "ActionCard");
            actionCard.color = Color.clear;
            actionCard.transform.Find("Stripe").gameObject.SetActive(false);
            actionCard.transform.Find("Fill").gameObject.SetActive(false);
            actionCard.transform.Find("Outline").gameObject.SetActive(false);
            // Anchored to the bottom-right corner, BuildEdge above the edge. Its rows hang from
            // the card top with the same spacing as the build card.
            UiKit.Place(actionCard.rectTransform, new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0), new Vector2(0, BuildEdge), new Vector2(420, 400));
            actionRows = new HintBar[ActionRowCount];
            for (int i = 0; i < actionRows.Length; i++)
            {
                actionRows[i] = HintBar.Create(actionCard.rectTransform, "ActionRow" + i, null, 34, TextAnchor.MiddleRight, Grey);
                actionRows[i].CapsLast = true;
                UiKit.Place(actionRows[i].rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1), new Vector2(26f, -12f - i * BuildRowH), new Vector2(-36f, BuildRowH));
            }

            // Aviso puntual abajo al centro.
            noteCard = UiKit.Card(r, "NoteCard");
            // Anchored at the bottom centre, 24 px up. Update lifts it to 270 while a tutorial
            // card is showing.
            noteCard.rectTransform.anchorMin = noteCard.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            noteCard.rectTransform.pivot = new Vector2(0.5f, 0f);
            noteCard.rectTransform.anchoredPosition = new Vector2(0, 24);
            noteLabel = UiKit.CardLabel(noteCard, 34, TextAnchor.MiddleCenter, Palette.Reward);
            noteCard.gameObject.SetActive(false);

            // ---- Columna de instrucciones contextuales ----
            hintCol = UiKit.Rect("HintColumn", r);
            // Anchored at the bottom-left corner and initially tall enough for all 7 rows (518
            // px). UpdateHint shrinks it to the rows actually in use.
            UiKit.Place(hintCol, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, BuildEdge), new Vector2(420, HintRowCount * BuildRowH));
            hintRows = new HintBar[HintRowCount];
            for (int row = 0; row < HintRowCount; row++)
            {
                hintRows[row] = HintBar.Create(hintCol, "HintRow" + row, null, 34, TextAnchor.MiddleLeft, Grey);
                UiKit.Place(hintRows[row].rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1),
                    new Vector2(BuildEdge, -row * BuildRowH), new Vector2(-BuildEdge, BuildRowH));
            }
            topHintCol = UiKit.Rect("TopHintColumn", r);
            // The second column is placed at 14, -428 from the top-left corner with room for two
            // rows.
            UiKit.Place(topHintCol, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(14f, -428), new Vector2(420, 2 * BuildRowH));
            topHintRows = new HintBar[2];
            for (int row = 0; row < topHintRows.Length; row++)
            {
                topHintRows[row] = HintBar.Create(topHintCol, "TopHintRow" + row, null, 34, TextAnchor.MiddleLeft, Grey);
                UiKit.Place(topHintRows[row].rectTransform, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 1),
                    new Vector2(BuildEdge, -row * BuildRowH), new Vector2(-BuildEdge, BuildRowH));
            }
        }

        /// <summary>Icono de cruceta del mando.</summary>
        static void BuildDpadIcon(RectTransform parent, float size)
        {
            // The two false arguments are passed straight to UiDpadIcon.Create.
            UiDpadIcon.Create(parent, size, false, false);
        }
        /// <summary>Aviso temporal a partir de una clave de texto.</summary>
        public void Notify(string key) => NotifyText(Loc.T(key));

        /// <summary>
        /// Each call overwrites the previous notice and restarts its 2.5-second window. Update
        /// shows noteText until Time.unscaledTime passes noteUntil.
        /// </summary>
        public void NotifyText(string text)
        {
            noteText = text;
            noteUntil = Time.unscaledTime + 2.5f;
        }

        // -------------------------------------------------------------------

        void SetSpeed(float s)
        {
            // Rounds and then clamps. At 10x, another speed-up gives 11, clamped back to 10, and
            // slowing down at 1x stays at 1. Any speed change also cancels a manual pause.
            lastSpeed = Mathf.Clamp(Mathf.Round(s), 1f, MaxSpeed);  // la partida arranca a 1x
            Paused = false;
            // Update recomputes the time scale later in the same frame, so a block or tutorial
            // freeze still forces it to 0.
            Time.timeScale = lastSpeed;
        }

        // + acelera: tecla del numérico, la tecla = y la posición de ] (donde cae + en teclado español).
        static bool SpeedUpPressed(Keyboard kb) =>
            kb.numpadPlusKey.wasPressedThisFrame
            || kb[UnityEngine.InputSystem.Key.Equals].wasPressedThisFrame
            || kb[UnityEngine.InputSystem.Key.RightBracket].wasPressedThisFrame;
        // - frena: tecla del numérico, la tecla - y la posición de / (donde cae - en teclado español).
        static bool SpeedDownPressed(Keyboard kb) =>
            kb.numpadMinusKey.wasPressedThisFrame
            || kb[UnityEngine.InputSystem.Key.Minus].wasPressedThisFrame
            || kb[UnityEngine.InputSystem.Key.Slash].wasPressedThisFrame;

        /// <summary>
        /// Update calls this only when there is no block. The gamepad shoulders and all build
        /// controls go through here, so none of them work while a popup is open.
        /// </summary>
        void HandleInput(WaveSpawner spawner)
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            // Mientras el cartel de preparación está en pantalla, ni pausa ni velocidad.
            if (TreeTutorial.CardVisible)
                return;
            // While paused, only Space is read. Speed changes, rotation and build keys are ignored
            // until play resumes.
            if (Paused)
            {
                if (kb != null && kb.spaceKey.wasPressedThisFrame)
                { Paused = false; Time.timeScale = lastSpeed; }
                return;
            }
            if (kb != null)
            {
                // Several speed keys in one frame apply in order. For example, + and 1 together
                // end at 1x because digit 1 resets the speed.
                if (SpeedUpPressed(kb)) SetSpeed(lastSpeed + 1f);
                if (SpeedDownPressed(kb)) SetSpeed(lastSpeed - 1f);
                if (kb.digit1Key.wasPressedThisFrame) SetSpeed(1f);
                // Space toggles the pause. Update then derives the time scale from Paused and
                // lastSpeed.
                if (kb.spaceKey.wasPressedThisFrame)
                { Paused = !Paused; Time.timeScale = Paused ? 0f : lastSpeed; }
                // V muestra/oculta los anillos de alcance.
                if (kb.vKey.wasPressedThisFrame) RangeRings.Visible = !RangeRings.Visible;
            }
            // The left shoulder slows the game and the right shoulder speeds it up, each by one
            // step through SetSpeed.
            if (pad != null && pad.leftShoulder.wasPressedThisFrame) SetSpeed(lastSpeed - 1f);
            if (pad != null && pad.rightShoulder.wasPressedThisFrame) SetSpeed(lastSpeed + 1f);
            // Build input is reached only when not paused, because the paused branch returns
            // earlier.
            HandleBuildInput(kb, pad);
        }

        // ---- Construir/mejorar/demoler/lado y ajuste fino de orientación.
        //  Teclado: ←→ cambian de lado, Q/W/E/R/T/Y construyen torreta, X retira,
        //  U mejora, G añade lado, A/D giran.
        //  Mando: D-Pad ←→ cambian de lado, ↑↓ cambia torreta, A construye, X retira,
        //  RT mejora, LT añade lado y stick derecho gira. ----
        void HandleBuildInput(Keyboard kb, Gamepad pad)
        {
            BaseController b = BaseController.Instance;
            // Without a base there is nothing to select or build, so every build control is
            // skipped.
            if (b == null) return;
            if (kb != null)
            {
                // The left arrow moves the selection by +1 and the right arrow by -1. Both are
                // ignored while a Tutorial card is visible.
                if (!Tutorial.CardVisible && kb.leftArrowKey.wasPressedThisFrame) b.SelectSlot(+1);
                if (!Tutorial.CardVisible && kb.rightArrowKey.wasPressedThisFrame) b.SelectSlot(-1);
                // Q to Y follow the KeyTypes order, the same letters shown in the cost rows.
                if (kb.qKey.wasPressedThisFrame) TryBuild(ModuleType.Cannon);
                if (kb.wKey.wasPressedThisFrame) TryBuild(ModuleType.Shield);
                if (kb.eKey.wasPressedThisFrame) TryBuild(ModuleType.Collector);
                if (kb.rKey.wasPressedThisFrame) TryBuild(ModuleType.Laser);
                if (kb.tKey.wasPressedThisFrame) TryBuild(ModuleType.Mortar);
                if (kb.yKey.wasPressedThisFrame) TryBuild(ModuleType.Slower);
                if (kb.xKey.wasPressedThisFrame) TryRemove();
                if (kb.uKey.wasPressedThisFrame) TryUpgrade();
                if (kb.gKey.wasPressedThisFrame) TryAddSide();
                if (kb.aKey.wasPressedThisFrame) TryRotate(+1);
                if (kb.dKey.wasPressedThisFrame) TryRotate(-1);
            }
            if (pad != null)
            {
                if (!Tutorial.CardVisible && pad.dpad.left.wasPressedThisFrame) b.SelectSlot(+1);
                if (!Tutorial.CardVisible && pad.dpad.right.wasPressedThisFrame) b.SelectSlot(-1);
                // Adding Length before the modulo keeps the result non-negative, because C# %
                // keeps the sign of the dividend. From 0, up gives (0 + 6 - 1) % 6 = 5.
                if (pad.dpad.up.wasPressedThisFrame) padType = (padType + KeyTypes.Length - 1) % KeyTypes.Length;
                if (pad.dpad.down.wasPressedThisFrame) padType = (padType + 1) % KeyTypes.Length;
                // Gamepad A builds the module at padType, except while a TreeTutorial card is
                // visible.
                if (!TreeTutorial.CardVisible && pad.buttonSouth.wasPressedThisFrame) TryBuild(KeyTypes[padType]);
                if (pad.buttonWest.wasPressedThisFrame) TryRemove();
                // The triggers mirror the keyboard: RT upgrades like U, LT buys a side like G.
                if (pad.rightTrigger.wasPressedThisFrame) TryUpgrade();
                if (pad.leftTrigger.wasPressedThisFrame) TryAddSide();
                // Ajuste fino de orientación con el stick derecho, un salto por pulsación.
                float ax = pad.rightStick.x.ReadValue();
                // This works as a hysteresis latch. Pushing past 0.7 rotates once, holding does
                // nothing more, and the stick must return below 0.35 before it can fire again. The
                // return ends the method, which is safe only because this is its last step.
                if (Mathf.Abs(ax) < 0.35f) { stickLatch = false; return; }
                if (!stickLatch && Mathf.Abs(ax) > 0.7f)
                { stickLatch = true; TryRotate(ax < 0f ? +1 : -1); }
            }
        }

        // Giro manual; avisa si aún está en espera.
        void TryRotate(int dir)
        {
            // A rotation that fails while the cooldown is above zero shows the wait notice. Any
            // other failure is silent.
            BaseController b = BaseController.Instance;
            if (b == null) return;
            if (b.TryRotate(dir)) return;
            if (b.RotateCooldownLeft > 0f)
                NotifyText(Loc.T("hud.rotate.wait"));
        }

        void TryBuild(ModuleType type)
        {
            // The steps run in this order: occupied check, cost, spend, place. Coins are taken
            // only after the slot is known to be empty, and the module is placed only after the
            // spend succeeds.
            BaseController b = BaseController.Instance;
            GameState gs = GameState.Instance;
            int i = b.SelectedSlot;
            // An occupied slot shows a notice and costs nothing. Replacing a module requires
            // removing it first.
            if (b.ModuleAt(i) != null)
            {
                NotifyText(Loc.T("shop.occupied"));
                return;
            }
            // Coste creciente: por tipo según las torretas del tipo ya colocadas.
            BigNumber cost = Economy.ModuleCost(type, b.Count(type));
            // TrySpend decides whether the cost is affordable. When it returns false, only the
            // notice is shown.
            if (!gs.TrySpend(cost))
            {
                NotifyText(Loc.T("shop.cheap"));
                return;
            }
            // The cost actually paid is passed to Place, and the refund on removal is later
            // computed from it.
            b.Place(type, i, cost);
            b.SelectNextFreeSlot();   // cursor de trabajo: el siguiente hueco libre, menos teclas
        }

        void TryRemove()
        {
            // The value returned by Remove is passed to Economy.Refund, and the result is credited
            // to GameState.
            BaseController b = BaseController.Instance;
            if (b.ModuleAt(b.SelectedSlot) == null)
            {
                NotifyText(Loc.T("shop.nothing"));
                return;
            }
            // Retirar reembolsa según lo invertido en la pieza.
            GameState.Instance.AddCoins(Economy.Refund(b.Remove(b.SelectedSlot)));
        }

        void TryUpgrade()
        {
            // The max-level check comes before TryUpgrade so the player gets its own notice. Any
            // other failed upgrade is reported as not enough coins.
            BaseController b = BaseController.Instance;
            SlotModule m = b.ModuleAt(b.SelectedSlot);
            if (m == null)
            {
                NotifyText(Loc.T("shop.nothing"));
                return;
            }
            if (m.AtMaxLevel)
            {
                NotifyText(Loc.T("shop.maxlevel"));
                return;
            }
            if (!m.TryUpgrade())
                NotifyText(Loc.T("shop.cheap"));
        }

        // Pieza seleccionada con su nivel.
        static string FaceInfo(BaseController b)
        {
            // ModuleNames is indexed by the enum value here, not by the KeyTypes position.
            SlotModule m = b.ModuleAt(b.SelectedSlot);
            if (m == null)
                return Loc.T("build.face.empty");
            return ModuleColors.Tint(m.Type, Loc.T(ModuleNames[(int)m.Type])) + " " + Loc.T("build.level") + " " + m.Lvl;
        }

        void TryAddSide()
        {
            // The side cap is checked before spending, so at MaxSides no coins are taken. The
            // price depends on the current side count.
            BaseController b = BaseController.Instance;
            if (b.Sides >= BaseController.MaxSides)
            {
                NotifyText(string.Format(Loc.T("shop.sidesmax"), BaseController.MaxSides));
                return;
            }
            if (!GameState.Instance.TrySpend(Economy.SideCost(b.Sides)))
            { NotifyText(Loc.T("shop.cheap")); return; }   // no hay lado a la venta sin monedas
            b.AddSide();
        }

        // ---- Tarjetas de columna derecha ----
        void UpdateBuildCard(BaseController b)
        {
            // Builds the row texts for the right-hand cards and refreshes the side-purchase bar.
            // It runs every frame after UpdateHint.
            List<string> rows = new List<string>();

            // Tres filas de mando: posición, rotación y velocidad.
            bool pad = InputHints.UsingGamepad;
            // SelectedSlot is zero-based, so slot 0 is shown as 1.
            rows.Add((pad ? "[D-Pad ←→] " : "[←][→] ") + Loc.T("build.side") + " " + (b.SelectedSlot + 1));
            rows.Add(InputHints.T("hud.hint.rotate"));
            rows.Add(InputHints.UsingGamepad
                ? Loc.T("hud.hint.faster")
                : InputHints.T("hud.hint.speed"));

            // Compra de lado en su barra propia, coste ámbar o rojo según fondos.
            bool sideAvail = !Blocking && b.Sides < BaseController.MaxSides;
            // SetActive is called only when the state changes, which avoids a rebuild every frame.
            if (sideBar.gameObject.activeSelf != sideAvail)
                sideBar.gameObject.SetActive(sideAvail);
            if (sideAvail)
            {
                BigNumber cost = Economy.SideCost(b.Sides);
                // Without a GameState, afford is false and the price shows in red.
                bool afford = GameState.Instance != null && GameState.Instance.Coins >= cost;
                sideBar.SetMarkup((pad ? "[LT] " : "[G] ")
                    + Loc.T("shop.side") + " <color=" + (afford ? "#FFC83D" : "#FF5050") + ">"
                    + cost.ToWholeString() + "</color>");
            }

            // Todas las filas van a la columna inferior derecha, a la altura de pausa.
            int half = 0;
            // With half at 0, the build card receives zero rows and FillColumn hides it. The
            // action card receives all three rows.
            FillColumn(buildCard, buildRows, rows, 0, half);
            FillColumn(actionCard, actionRows, rows, half, rows.Count - half);
        }

        // Las filas sobrantes se dejan vacías dentro de la tarjeta. El ancho sigue al texto
        // con clamp; la altura, al número de filas.
        static void FillColumn(Image card, HintBar[] bars, List<string> rows, int first, int count)
        {
            // The card is hidden when it has no rows or while a block is active.
            card.gameObject.SetActive(count > 0 && !Blocking);
            float w = 0f;
            for (int i = 0; i < bars.Length; i++)
            {
                bool on = i < count;
                bars[i].SetMarkup(on ? rows[first + i] : "");
                // Only rows with text count toward the width, so the card is as wide as its widest
                // visible row.
                if (on) w = Mathf.Max(w, LayoutUtility.GetPreferredWidth(bars[i].rectTransform));
            }
            // The width is clamped between 380 and 600. For example, a widest row of 300 gives
            // 336, which is raised to 380. The height for three rows is 24 + 3 * 74 = 246.
            card.rectTransform.sizeDelta = new Vector2(Mathf.Clamp(w + 26f + BuildEdge, 380f, 600f), 24f + count * BuildRowH);
        }

        void Update()
        {
            // Both singletons are required. Until they exist, the HUD does nothing and the time
            // scale is left alone.
            GameState gs = GameState.Instance;
            BaseController b = BaseController.Instance;
            if (gs == null || b == null) return;

            // While a pause, shop or ascend menu is open, the HUD is hidden and the rest of Update
            // is skipped.
            bool menuUp = PauseMenu.IsOpen || ShopMenu.IsOpen || AscendMenu.IsOpen;
            // Con un menú o una tarjeta de tutorial abiertos, el HUD se oculta.
            bool showHud = !(menuUp || Tutorial.CardVisible || TreeTutorial.CardVisible);
            if (root.activeSelf != showHud) root.SetActive(showHud);
            // Returning here skips DetectBlocking and the time scale step. Pending flags stay set
            // until the menu closes, and the popup signature is cleared so the popup is shown
            // again afterwards.
            if (menuUp) { popup.Hide(); popupSig = ""; return; }

            WaveSpawner spawner = WaveSpawner.Instance;
            // Must run before input so that a block raised this frame already stops build and
            // speed keys.
            DetectBlocking(gs, spawner);

            // ---- Input: o tarjeta de bloqueo, o velocidad y construcción ----
            if (Blocking)
            {
                // Tarjetas 1-3 o ENTER/A cierran.
                int card = (blockKind == 1 && spawner != null && spawner.Offered != null)
                    ? CardPressed() : -1;
                // Choosing a card applies it and also ends the intermission. It is only possible
                // for kind 1 when the spawner has offers.
                if (card >= 0)
                {
                    spawner.ChooseCard(card);
                    spawner.SkipIntermission();
                    Blocking = false;
                    // Records the frame the block closed, so the same key press can be told apart
                    // from a new one.
                    BlockClosedFrame = Time.frameCount;
                }
                else if (ClosePressed())
                {
                    // Closing a rest popup without choosing skips the intermission and applies no
                    // card.
                    if (blockKind == 1 && spawner != null) spawner.SkipIntermission();
                    if (blockKind == 5 || blockKind == 7)
                    {
                        // Cerrar = entrar en la oleada explícitamente.
                        if (spawner != null) spawner.ReleaseIntro();
                    }
                    // The time scale is reset to 1 before loading the menu because it is 0 during
                    // a block. The return skips the rest of the frame since the scene is being
                    // replaced.
                    if (blockKind == 6)
                    {
                        Blocking = false;
                        Time.timeScale = 1f;
                        SceneManager.LoadScene("MainMenu");
                        return;
                    }
                    Blocking = false;
                    BlockClosedFrame = Time.frameCount;
                }
            }
            else
                HandleInput(spawner);

            // ---- Aplicación de velocidad y textos ----
            float ts = (Paused || Tutorial.Freezing || TreeTutorial.Freezing || Blocking) ? 0f : lastSpeed;
            // Time.timeScale is written only when it differs from the target. Any pause, freeze or
            // block gives 0; otherwise the target is lastSpeed.
            if (!Mathf.Approximately(Time.timeScale, ts)) Time.timeScale = ts;

            wave.text = Loc.T("hud.wave") + " " + gs.Wave;
            // The income next to the coins is the sum from Income, drawn in a smaller grey size.
            coins.text = Loc.T("hud.coins") + " " + gs.Coins + "  <size=" + 28 + "><color=#9E9EA3>(+" + Income(b).ToRoundedString() + "/s)</color></size>";
            // The ratio is computed as a BigNumber, then converted and clamped to 0..1 so the bar
            // never exceeds its frame. For example, 25 / 100 gives 0.25, which is below 0.3, so
            // the fill turns to the danger colour.
            float fill = Mathf.Clamp01((float)(b.Hp / b.MaxHp).ToDouble());
            hpFill.anchorMax = new Vector2(fill, 1);
            hpFillImage.color = fill < 0.3f ? Palette.Danger : UiTheme.Ice;
            baseText.text = Loc.T("hud.base") + " " + b.Hp + " / " + b.MaxHp;
            sides.text = Loc.T("hud.sides") + " " + b.Sides + " / " + BaseController.MaxSides;
            // Ranura seleccionada y su pieza.
            faceBar.SetMarkup(Loc.T("build.side") + " " + (b.SelectedSlot + 1) + ": " + FaceInfo(b));
            // The selected module decides which half of the panel is shown: the purchase list or
            // the upgrade and remove rows.
            SlotModule sel = b.ModuleAt(b.SelectedSlot);
            if (sel == null)
            {
                // Empty slot: every module's price is shown, each computed from the count already
                // placed.
                bool pad = InputHints.UsingGamepad;
                for (int i = 0; i < KeyTypes.Length; i++)
                {
                    BigNumber cost = Economy.ModuleCost(KeyTypes[i], b.Count(KeyTypes[i]));
                    string precio = cost.ToWholeString();
                    // Con mando solo la torreta elegida lleva [A]; con teclado, cada una su tecla.
                    string key = pad ? (i == padType ? "[A] " : "") : "[" + "QWERTY"[i] + "] ";
                    costNames[i].gameObject.SetActive(true);
                    costValues[i].gameObject.SetActive(true);
                    // Mismas abreviaturas tintadas que en el cartel de venta de slot.
                    costNames[i].SetMarkup(key + ModuleColors.Tint(KeyTypes[i], Loc.T(ModuleNames[i])));
                    // An unaffordable price is wrapped in red markup, and the same string is kept
                    // without colour when affordable.
                    costValues[i].text = (gs.Coins >= cost) ? precio : "<color=#FF5050>" + precio + "</color>";
                }
                upgradeBar.gameObject.SetActive(false);
                removeBar.gameObject.SetActive(false);
                // Con mando, la cruceta para elegir torreta va debajo de los costes.
                padPickHint.gameObject.SetActive(pad);
                // The panel grows to fit the cost list: 316 + 6 * 58 + 10 = 674, plus 84 when the
                // gamepad hint is showing, for 758.
                panelRt.sizeDelta = new Vector2(540f, 316f + KeyTypes.Length * CostRowH + BuildEdge + (pad ? 84f : 0f));
            }
            else
            {
                for (int i = 0; i < KeyTypes.Length; i++)
                {
                    costNames[i].gameObject.SetActive(false);
                    costValues[i].gameObject.SetActive(false);
                }
                padPickHint.gameObject.SetActive(false);
                // With a module present, the panel has a fixed height that covers the upgrade and
                // remove rows.
                panelRt.sizeDelta = new Vector2(540f, 474f);
                BigNumber upCost = sel.NextUpgradeCost;
                upgradeBar.gameObject.SetActive(true);
                // The next level is sel.Lvl + 1. This text is built even at max level, where the
                // max-level message replaces it.
                string upText = string.Format(Loc.T("hud.upgradeto"), sel.Lvl + 1, upCost.ToWholeString());
                if (sel.AtMaxLevel)
                    upgradeBar.SetMarkup(Loc.T("shop.maxlevel"));
                else
                    upgradeBar.SetMarkup((InputHints.UsingGamepad ? "[RT] " : "[U] ")
                        + (gs.Coins >= upCost ? upText : "<color=#FF5050>" + upText + "</color>"));
                removeBar.gameObject.SetActive(true);
                // The refund shown comes from the same Economy.Refund applied to sel.Paid that
                // TryRemove credits.
                removeBar.SetMarkup((InputHints.UsingGamepad ? "[X] " : "[X] ") + Loc.T("build.remove") + "  +" + Economy.Refund(sel.Paid).ToWholeString());
            }
            // Tutorial freezes count as paused here, but a block does not. During a block, the
            // time scale is already 0, so the label reads ×0 and the bar is empty.
            bool paused = Paused || Tutorial.Freezing || TreeTutorial.Freezing;
            float disp = paused ? 0f : Time.timeScale;   // velocidad visible y barra coherentes
            speed.text = paused ? Loc.T("hud.paused")
                                : Loc.T("hud.speed") + " ×" + disp.ToString("0");
            // The rounded speed divided by MaxSpeed fills the bar, so 4x fills 0.4 of it.
            speedFill.anchorMax = new Vector2(paused ? 0f : Mathf.Clamp01(Mathf.Round(disp) / MaxSpeed), 1);
            // The popup is refreshed after the panel texts. It only shows while Blocking is true.
            UpdateBanner(gs, spawner);

            // Once noteUntil has passed, the label is cleared.
            noteLabel.text = (Time.unscaledTime < noteUntil) ? noteText : "";
            // The notice card is limited to the smaller of 1500 and the canvas width minus 140. A
            // 1920-wide canvas gives 1500, and a 1400-wide canvas gives 1260.
            UiKit.FitCard(noteCard, noteLabel, Mathf.Min(1500, ((RectTransform)root.transform).rect.width - 140f), 300f);
            // Sobre la tarjeta del tutorial, el aviso sube para leerse.
            noteCard.rectTransform.anchoredPosition = new Vector2(0, Tutorial.CardVisible ? 270 : 24);

            // The hint column is refilled every frame, so the gamepad row appears or disappears as
            // soon as the input device changes.
            UpdateHint(gs, spawner);
            UpdateBuildCard(b);
            // La columna de instrucciones se oculta mientras hay bloqueo.
            if (hintCol.gameObject.activeSelf == Blocking)
                hintCol.gameObject.SetActive(!Blocking);
            // Las tarjetas de operaciones se apartan ante el popup.
            if (Blocking)
            {
                buildCard.gameObject.SetActive(false);
                actionCard.gameObject.SetActive(false);
            }
        }

        // ---- Popup de comunicación de misión ----
        void UpdateBanner(GameState gs, WaveSpawner spawner)
        {
            // When no block is active, the popup is hidden and all per-pause intro memory is
            // dropped, so the next pause starts fresh.
            if (!Blocking) { popup.Hide(); popupSig = ""; shownIntros.Clear(); pendingIntros.Clear(); return; }
            // These are cleared before every build because BuildPopup sets them only for some
            // kinds, and stale values from the previous frame would otherwise be shown.
            popupIcons = null;
            popupCols = null;
            pendingIntros.Clear();
            BuildPopup(gs, spawner, out string title, out string body, out string footer, out Color color, out int icon);
            // Without a title, the popup is hidden and any intros claimed in this frame are
            // discarded rather than stored.
            if (string.IsNullOrEmpty(title)) { popup.Hide(); popupSig = ""; pendingIntros.Clear(); return; }
            string sigIcons = "";
            // Each icon adds its side count and RGB hex to the signature, so a change in colour or
            // shape forces a new Show.
            if (popupIcons != null) foreach (var s in popupIcons) sigIcons += s.Sides + ColorUtility.ToHtmlStringRGB(s.Color) + ";";
            string sigCols = "";
            if (popupCols != null) sigCols = popupCols.Right + "|" + popupCols.CardsHeader + "|"
                + (popupCols.CardTitles != null ? string.Join(";", popupCols.CardTitles) : "") + "|"
                + (popupCols.CardDescs != null ? string.Join(";", popupCols.CardDescs) : "");
            string sig = title + "|" + body + "|" + footer + "|" + icon + "|" + popupValues + "|" + sigIcons + "|" + sigCols;
            // When the signature is unchanged and the popup is still visible, the popup is not
            // rebuilt.
            if (sig == popupSig && popup.Visible) return;   // sin cambios: no reconstruir cada frame
            popupSig = sig;
            popup.Show(title, color, body, footer, icon, popupValues, popupIcons, popupCols);
            // Intros are stored only after a successful Show, so an intro counts as seen only once
            // it has actually been on screen.
            CommitIntros(); // a partir de aquí ya cuenta como visto: no vuelve la próxima partida
        }

        /// <summary>
        /// Wrapping the stored list and the id in commas means only whole ids match. With
        /// "orbital,trait.1" stored, "trait.1" matches but "trait" does not.
        /// </summary>
        static bool IntroSeen(string id) =>
            ("," + PlayerPrefs.GetString(SeenKey, "") + ",").Contains("," + id + ",");

        /// <summary>Persiste las intros mostradas (encoladas en pendingIntros) al mostrarse el popup.</summary>
        void CommitIntros()
        {
            // When nothing is pending, PlayerPrefs is not touched.
            if (pendingIntros.Count == 0) return;
            string s = PlayerPrefs.GetString(SeenKey, "");
            foreach (string id in pendingIntros)
            {
                shownIntros.Add(id);
                // New ids are appended to the stored list, comma-separated. The first id is
                // written without a leading comma.
                s += (s.Length > 0 ? "," : "") + id;
            }
            pendingIntros.Clear();
            PlayerPrefs.SetString(SeenKey, s);
            // PlayerPrefs.Save writes to disk immediately, so the seen list survives a crash.
            PlayerPrefs.Save();
        }

        /// <summary>Borrar la memoria de intros (desde el menú de pausa).</summary>
        public static void ResetIntros()
        {
            // Deleting the key makes IntroSeen return false for every id, so all intros show their
            // full text again.
            PlayerPrefs.DeleteKey(SeenKey);
            PlayerPrefs.Save();
        }

        // Añade al popup de descanso la ficha de la PRÓXIMA oleada:
        // forma, efectos, clases si las hay y trampa si toca, más el enemigo nuevo si estrena.
        void AppendNextWave(List<string> parts, List<PopupWindow.IconSpec> icons, int next, int cur, bool withBoss)
        {
            // Describes the wave numbered next, compared with wave cur. Intro text and icons are
            // added to the two lists passed in.
            bool boss = WaveSpawner.Preview(next).Boss;
            // Heavy and trait icons use at least a triangle, even when the wave's largest enemy
            // has fewer sides.
            int plSides = Mathf.Max(3, WaveSpawner.MaxSidesFor(next));
            bool circle = next == Economy.FinalBossWave;
            // Enemigo visible: el mayor de la oleada, o el círculo.
            int visSides = circle ? Economy.CircleSides : WaveSpawner.MaxSidesFor(next);
            // An enemy counts as new when the next wave's largest has more sides than the current
            // wave's largest. For example, 5 against 4 is new, and the circle is always new.
            bool enemyNew = circle || visSides > WaveSpawner.MaxSidesFor(cur);
            // Una sola intro nueva por popup: la primera no vista se presenta; si el enemigo
            // es nuevo, ocupa él la ranura. Una intro ya mostrada en esta pausa se repite.
            bool slotTaken = enemyNew;
            // Returns true when the full text may be shown. An id already shown in this pause
            // always qualifies. An unseen id qualifies only if no new enemy and no earlier intro
            // in this call has taken the slot. A seen id is refused.
            Func<string, bool> FreeIntro = id =>
            {
                // A repeat also takes the slot, so a rebuilt popup never adds a second new intro
                // next to the first.
                if (shownIntros.Contains(id)) { slotTaken = true; return true; }
                if (IntroSeen(id) || slotTaken) return false;
                slotTaken = true; if (!pendingIntros.Contains(id)) pendingIntros.Add(id);
                return true;
            };

            // A boss wave skips kind, traits and specials. With withBoss false, as in the loaded
            // popup, it adds no line at all.
            if (boss)
            {
                if (withBoss)
                    // Jefe: solo su nombre, en una línea.
                    parts.Add(string.Format(Loc.T("hud.next.boss.short"),
                        Loc.T("boss.name." + Economy.BossProfileFor(next).Key)));
            }
            else
            {
                WaveSpawner.WaveKind kind = WaveSpawner.KindFor(next);
                // One-side waves get no header. Every other kind gets at least a reminder line.
                if (kind != WaveSpawner.WaveKind.OneSide)
                {
                    string head = string.Format(Loc.T("hud.next.kind"), Loc.T("wave.kind." + kind));
                    // The kind id is built from the enum's name, so the same name also forms the
                    // localisation keys.
                    if (FreeIntro("kind." + kind))
                    {
                        parts.Add(head + "\n" + Loc.T("wave.kind.desc." + kind));
                        // Iconos propios de la clase de oleada.
                        if (kind == WaveSpawner.WaveKind.Swarm)
                            icons.Add(new PopupWindow.IconSpec(3, Palette.Danger));
                        else if (kind == WaveSpawner.WaveKind.Heavy)
                            icons.Add(new PopupWindow.IconSpec(plSides, Palette.Danger));
                        else if (kind == WaveSpawner.WaveKind.Snipers)
                            icons.Add(new PopupWindow.IconSpec(5, WaveSpawner.SniperColor));
                        else if (kind == WaveSpawner.WaveKind.Saboteurs)
                            icons.Add(new PopupWindow.IconSpec(5, WaveSpawner.SaboteurColor));
                        else if (kind == WaveSpawner.WaveKind.Mixed)
                        {
                            icons.Add(new PopupWindow.IconSpec(3, Palette.Danger));
                            icons.Add(new PopupWindow.IconSpec(plSides, Palette.Danger));
                            icons.Add(new PopupWindow.IconSpec(5, WaveSpawner.SniperColor));
                        }
                    }
                    else
                        parts.Add(head);   // ya vista: solo el recordatorio
                }
                // Traits 1 to 4 are checked in order, so the lowest unseen trait whose start wave
                // has been reached claims the intro slot.
                for (int t = 1; t <= 4; t++)
                    if (next >= WaveSpawner.TraitStartWave(t))
                    {
                        // The header is built before FreeIntro so it can also serve as the short
                        // reminder.
                        string head = string.Format(Loc.T("hud.newtrait"), Loc.T("trait." + t + ".name"));
                        if (FreeIntro("trait." + t))
                        {
                            parts.Add(head + "\n" + Loc.T("trait." + t + ".desc"));
                            icons.Add(new PopupWindow.IconSpec(plSides, WaveSpawner.TraitColor(t)));
                        }
                        else if (WaveSpawner.TraitIntroFor(next) == t && IntroSeen("trait." + t))
                            parts.Add(head);   // recordatorio del rasgo que estrena esta oleada
                    }
                // Bloqueadores: solo en oleadas de un lado, antes de los orbitales.
                if (WaveSpawner.BlockersFor(next) > 0 && next < WaveSpawner.OrbitalFirstWave
                    && WaveSpawner.KindFor(next) == WaveSpawner.WaveKind.OneSide
                    && FreeIntro("blocker"))
                {
                    // Blockers are introduced only on one-side waves before the orbital wave, and
                    // only when the wave actually has some.
                    parts.Add(string.Format(Loc.T("hud.newtrait"), Loc.T("blocker.name"))
                        + "\n" + Loc.T("blocker.desc"));
                    icons.Add(new PopupWindow.IconSpec(6, WaveSpawner.BlockerColor));
                }
                // From the orbital start wave onward this runs every time, but FreeIntro lets it
                // through only once unless it was already shown in this pause.
                if (next >= WaveSpawner.OrbitalFirstWave && FreeIntro("orbital"))
                {
                    parts.Add(string.Format(Loc.T("hud.newtrait"), Loc.T("orbital.name"))
                        + "\n" + Loc.T("orbital.desc"));
                    icons.Add(new PopupWindow.IconSpec(6, WaveSpawner.OrbitalColor));
                }
                // Same pattern as orbitals, starting at the minelayer wave.
                if (next >= WaveSpawner.MinelayerFirstWave && FreeIntro("minelayer"))
                {
                    parts.Add(string.Format(Loc.T("hud.newtrait"), Loc.T("minelayer.name"))
                        + "\n" + Loc.T("minelayer.desc"));
                    icons.Add(new PopupWindow.IconSpec(5, WaveSpawner.MinelayerColor));
                }
                // Oleada élite: aviso con su nombre.
                if (WaveSpawner.IsEliteWave(next))
                {
                    // Elite waves always get their name line, whether or not any intro was shown.
                    int eliteKind = WaveSpawner.EliteKindFor(next);
                    parts.Add(string.Format(Loc.T("hud.next.elite"), Loc.T("elite.name." + eliteKind)));
                }
            }

            // The new enemy takes the intro slot, so any other unseen intro waits for a later
            // pause.
            if (enemyNew)   // el enemigo nuevo se presenta con sus cifras
            {
                // Health is divided by DefeatRelief, with a floor of 0.01 to avoid dividing by
                // zero. A relief of 0.8 multiplies health by 1.25.
                string hp = ((circle ? Economy.BossHp(next) : Economy.EnemyHp(next, visSides))
                    * (1.0 / Math.Max(0.01, Economy.DefeatRelief))).ToWholeString();
                // The circle uses a fixed speed of 0.75. Other enemies get their speed from their
                // side count.
                float sp = circle ? 0.75f : Economy.EnemySpeed(visSides);
                string dg = (circle ? Economy.BossContact(next) : Economy.EnemyContactDamage(next, visSides)).ToWholeString();
                // The speed is formatted with the invariant culture, so it always uses a dot as
                // decimal separator whatever the player's locale.
                parts.Add(Loc.T("hud.newenemy.title") + ": " + EnemyName(visSides) + "\n"
                    + string.Format(Loc.T("hud.newenemy.stats"), hp, sp.ToString("0.0", CultureInfo.InvariantCulture), dg));
                // The new enemy's icon is added last, after any kind or trait icons.
                icons.Add(new PopupWindow.IconSpec(visSides, Palette.Danger));
            }
        }

        /// <summary>
        /// Joins parts with a blank line between them.
        /// </summary>
        static string Paragraphs(params string[] parts) => string.Join("\n\n", parts);

        void BuildPopup(GameState gs, WaveSpawner spawner, out string title, out string body, out string footer, out Color color, out int icon)
        {
            // Every output is reset first. The colour defaults to Reward, and the default icon is
            // 0.
            title = body = footer = "";
            color = Palette.Reward;
            icon = 0;
            popupValues = "";
            // Pie común para continuar.
            string cont = InputHints.T("hud.hint.continue");
            // The kind chosen in DetectBlocking picks the content. Kind 1, and any value not
            // listed, falls to the rest summary.
            switch (blockKind)
            {
                // The demo-end footer tells the player that closing returns to the menu. The menu
                // itself is loaded in Update.
                case 6:
                    title = Loc.T("demo.end.title");
                    body = Paragraphs(Loc.T("demo.end.1"), Loc.T("demo.end.2"), Loc.T("demo.end.3"),
                        Loc.T("demo.end.4"),
                        "<color=#FFC83D>" + Loc.T("demo.end.5") + "</color>",
                        "<color=#FFC83D>" + Loc.T("demo.end.6") + "</color>",
                        Loc.T("demo.end.unlocked"));
                    footer = InputHints.T("demo.end.menu");
                    break;
                case 5:
                    // The boss belongs to the current wave because its intro is shown before the
                    // wave crosses the ring.
                    Economy.BossProfile prof = Economy.BossProfileFor(gs.Wave);
                    string bName = prof.Key;
                    popupIcons = new[] { BossArt.ForBoss(bName, prof.Sides) };
                    title = string.Format(Loc.T("hud.boss"), Loc.T("boss.name." + bName));
                    color = Palette.Danger;
                    // Vida del jefe con el multiplicador de prestigio.
                    BigNumber hp = Economy.BossHp(gs.Wave) * Prestige.EnemyHpMult;
                    // Single line breaks in the localised text are doubled, so each line becomes
                    // its own paragraph.
                    body = string.Format(Loc.T("hud.boss.sub"),
                        hp.ToWholeString(), Loc.T("boss.desc." + bName)).Replace("\n", "\n\n");
                    footer = cont;
                    break;
                case 7:   // élite: presentada antes de cruzar
                    // The elite kind is clamped to 1..3, so the art and text keys stay within the
                    // three elite entries.
                    int eliteKind = Mathf.Clamp(WaveSpawner.EliteKindFor(gs.Wave), 1, 3);
                    popupIcons = new[] { BossArt.ForElite(eliteKind, Mathf.Max(3, WaveSpawner.MaxSidesFor(gs.Wave))) };
                    title = string.Format(Loc.T("hud.elite"), Loc.T("elite.name." + eliteKind));
                    color = Palette.Reward;
                    body = Loc.T("elite.desc." + eliteKind);
                    footer = cont;
                    break;
                case 4:   // resumen al cargar, con su previsión
                    title = Loc.T("hud.loaded");
                    var pre = new List<string>();
                    var preIcons = new List<PopupWindow.IconSpec>();
                    // The loaded popup previews the current wave against the one before it, with
                    // no boss line.
                    AppendNextWave(pre, preIcons, gs.Wave, gs.Wave - 1, false);
                    if (preIcons.Count > 0) popupIcons = preIcons.ToArray();
                    body = string.Format(Loc.T("hud.loaded.sub"), gs.Wave);
                    // The right column is added only when the preview produced text.
                    if (pre.Count > 0) popupCols = new PopupWindow.Columns { Right = Paragraphs(pre.ToArray()), LeftTitle = Loc.T("popup.col.loaded") };
                    footer = cont;
                    break;
                case 3:
                    title = Loc.T("hud.victory");
                    // The victory text depends on whether the game is in endless mode.
                    body = Loc.T(GameModes.IsEndless ? "hud.victory.sub.endless" : "hud.victory.sub");
                    footer = cont;
                    break;
                case 2:
                    title = Loc.T("hud.defeat");
                    color = Palette.Danger;
                    body = Loc.T("hud.defeat.sub");
                    footer = cont;
                    break;
                // The rest summary covers kind 1 and any other value.
                default:
                    title = Loc.T("hud.cleared");
                    int next = gs.Wave + 1;
                    // Lane count comes from the preview of the wave just cleared, not the next
                    // one.
                    var preview = WaveSpawner.Preview(gs.Wave);
                    // Etiquetas a la izquierda y cifras en popupValues: bajas, carriles,
                    // monedas ganadas y daño recibido.
                    var statsParts = new List<string>();
                    // Labels go in body and figures in popupValues. Each holds four lines in the
                    // same order, so they line up row by row.
                    statsParts.Add(Loc.T("hud.sum.kills") + "\n" + Loc.T("hud.sum.lanes")
                        + "\n" + Loc.T("hud.sum.coins")
                        + "\n" + Loc.T("hud.sum.damage"));
                    popupValues = gs.KillsThisWave + "\n" + preview.Lanes + "\n" + gs.EarnedThisWave
                        + "\n" + gs.DamageTakenThisWave.ToWholeString();
                    var prevParts = new List<string>();
                    var prevIcons = new List<PopupWindow.IconSpec>();
                    // The next-wave preview includes the boss name line.
                    AppendNextWave(prevParts, prevIcons, next, gs.Wave, true);
                    if (prevIcons.Count > 0) popupIcons = prevIcons.ToArray();
                    footer = cont;
                    popupCols = new PopupWindow.Columns { Right = Paragraphs(prevParts.ToArray()) };

                    // With offers present, the popup adds a card section. Titles carry the same
                    // keys that CardPressed reads.
                    if (spawner != null && spawner.Offered != null)
                    {
                        bool pad = InputHints.UsingGamepad;
                        // Gamepad X, Y and B and keyboard 1, 2 and 3 map to indices 0, 1 and 2,
                        // matching CardPressed.
                        string[] numsPad = { "X", "Y", "B" };
                        string[] nums = { "1", "2", "3" };
                        int n = spawner.Offered.Length;
                        popupCols.CardsHeader = Loc.T("hud.card.title");
                        popupCols.CardTitles = new string[n];
                        popupCols.CardDescs = new string[n];
                        for (int i = 0; i < n; i++)
                        {
                            popupCols.CardTitles[i] = "[" + (pad ? numsPad[i] : nums[i]) + "] "
                                + Loc.T("card." + spawner.Offered[i].Id + ".name");
                            popupCols.CardDescs[i] = Loc.T("card." + spawner.Offered[i].Id + ".desc");
                        }
                        // With offers, the footer replaces the plain continue prompt to explain
                        // how to pick a card.
                        footer = Loc.T(pad ? "hud.card.footer.pad" : "hud.card.footer");
                    }
                    // Sin columna derecha (sin previsión ni tarjetas) vuelve al diseño de una columna.
                    if (string.IsNullOrEmpty(popupCols.Right) && popupCols.CardTitles == null)
                        popupCols = null;
                    // The body holds only the stats labels. The preview and cards live in
                    // popupCols.
                    body = statsParts[0];
                    break;
            }
        }

        /// <summary>
        /// Rebuilt every frame from the game mode and input device. The shop hint is always first,
        /// followed by the optional rows.
        /// </summary>
        void UpdateHint(GameState gs, WaveSpawner spawner)
        {
            // Operaciones globales. Cargar/Ajustes quedan disponibles en Pausa.
            var hints = new List<string>();
            hints.Add(InputHints.T("hud.hint.shop"));
            if (GameModes.IsEndless)
                hints.Add(InputHints.T("hud.hint.ascend"));
            if (GameModes.TreeAllowed)
                hints.Add(InputHints.T("hud.hint.tree"));
            if (InputHints.UsingGamepad)
                hints.Add(Loc.T("hud.hint.slower"));

            // La pista de pausa se oculta durante el bloqueo.
            if (pauseBar.gameObject.activeSelf == Blocking)
                pauseBar.gameObject.SetActive(!Blocking);

            // La columna superior izquierda queda oculta.
            topHintCol.gameObject.SetActive(false);

            // Each hint row uses the same height as the build rows.
            const float hintRowH = BuildRowH;
            float w = 0;
            for (int i = 0; i < HintRowCount; i++)
            {
                bool on = i < hints.Count;
                hintRows[i].SetMarkup(on ? hints[i] : "");
                if (on) w = Mathf.Max(w, LayoutUtility.GetPreferredWidth(hintRows[i].rectTransform));
            }
            // The column fits its content: the widest row plus 20 px, and one row height per hint.
            // Two hints give 148 px.
            hintCol.sizeDelta = new Vector2(w + 20f, hints.Count * hintRowH);
        }

        // Ingreso total por segundo de los colectores.
        static BigNumber Income(BaseController b)
        {
            // Only slots 0 to Sides - 1 are visited, and only those holding a Collector add their
            // IncomePerSecond.
            BigNumber total = BigNumber.Zero;
            for (int i = 0; i < b.Sides; i++)
                if (b.ModuleAt(i) is Collector col) total += col.IncomePerSecond;   // suma flat
            return total;
        }
    }
}
