using System.Text;
using Perimetro.Audio;
using Perimetro.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Menu principal: auto-construido por codigo (sigue el patron del proyecto:
    /// cero assets de escena, todo generado en Awake). El cielo de movimiento
    /// (MenuBackdrop) vive en world space atras; esto es el marco HUD encima.
    ///
    /// Construye una Canvas propia con los colores de UiTheme.
    /// </summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>El juego como tal — el final de la rama campana.</summary>
        public const string GameScene = "Main";

        /// <summary>Marca de PlayerPrefs para el test automatico.</summary>
        public const string TestAutoLoadKey = "perimetro.test.autoload";

        RectTransform mainPanel, optionsPanel;
        MenuRow resume, play, resumeEndless, endlessRow, options, credits, quit;
        MenuRow language, volume, sounds, glow, fullscreen, shake;
        MenuRow armedRow; float armedUntil;       // pulsar EMPEZAR con save = armar / confirmar
        GameObject lastSelected;
        Image noteCard;
        UnityEngine.UI.Text noteLabel;
        Image noteCardR;
        UnityEngine.UI.Text noteLabelR;
        bool inOptions;
        bool inCredits;
        const float CreditsViewHeight = 430f;
        const float MenuMusicStart = 0f;
        RectTransform creditsPanel, creditsText;
        float creditsScroll;
        MenuBackdrop backdrop;
        HintBar hintBar;

        void Awake()
        {
            // Por si se llega al menu sin pasar por el arranque (recarga manual,
            // boton "volver al menu" en algun momento)
            GameSettings.Apply();

            // El menu va en tiempo real: si venias de "abandonar run" con el juego
            // pausado o con cámara lenta por alerta, sin esto el menu se congela o
            // se mueve al cámara-lenta. Con 1f son no-ops si ya estaba normal (p.ej.
            // cuando se llega por el arranque).
            Time.timeScale = 1f;

            SetupCamera();
            SetupEventSystem();
            BuildUi();
            backdrop = gameObject.AddComponent<MenuBackdrop>();
        }

        void Start()
        {
            Show(false, resume != null ? resume : play);
            // Música propia del menú.
            Music.Play(MusicId.Menu, 0.7f, 1f, MenuMusicStart);
        }

        // --- construccion ---

        /// <param name="continueSaved">true = reanudar la partida guardada del modo;
        /// false = borrar su save y empezar de cero.</param>
        static void StartGame(GameMode mode, bool continueSaved)
        {
            GameModes.Current = mode;
            GameModes.TreeOpen = false;   // la nueva run arranca de cero; el árbol se reabre al llegar a su oleada
            if (continueSaved)
            {
                // El árbol se reabre automático solo si la run de campaña se guardó con él.
                GameModes.TreeOpen = mode == GameMode.Campaign && Gameplay.RunSave.SavedTreeOpen(mode);
                // ya jugaste: sin animación de tutorial, sin cartel y sin quedarte
                // parado en la oleada seleccionable
                PlayerPrefs.SetInt("perimetro.tutorial.done", 1);
                PlayerPrefs.SetInt("perimetro.treetutorial.endless.done", 1);
                Gameplay.RunSave.LoadPending = true;
            }
            else
            {
                Gameplay.RunSave.Delete(mode);   // save del modo elegido; el otro intacto
                Gameplay.RunSave.LoadPending = false;
            }
            Music.Stop(0.5f);
            SceneManager.LoadScene(GameScene);
        }

        /// <summary>EMPEZAR: con vacío arranca directo; con save, el primer pulso arma
        /// (cartel amarillo) y el segundo confirma — así no se machaca una run por accidente.</summary>
        void NewGame(GameMode mode, MenuRow row, bool hasSave)
        {
            if (hasSave && !(armedRow == row && Time.unscaledTime < armedUntil))
            {
                armedRow = row; armedUntil = Time.unscaledTime + 4f;   // el Label pasa a "pulsa de nuevo"
                return;
            }
            if (hasSave) Sfx.Play(SfxId.GameStart);  // común: CONTINUAR ya lo trae en su OnActivate
            StartGame(mode, false);
        }

        string NewLabel(MenuRow row, string key)
            => (armedRow == row && Time.unscaledTime < armedUntil) ? Loc.T("menu.confirm.new") : Loc.T(key);

        /// <summary>
        /// Camara propia del menu: ortografica, fondo navy solido.
        /// Idempotente: reutiliza la main si ya existe.
        /// </summary>
        static void SetupCamera()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            }
            cam.orthographic = true;
            cam.orthographicSize = 7.5f;   // 16:9: ~13.3 x 7.5
            cam.clearFlags = CameraClearFlags.SolidColor;   // sin cielo: fondo navy sólido
            cam.backgroundColor = UiTheme.Navy;
            cam.transform.position = new Vector3(0, 0, -10);
            if (cam.GetComponent<AudioListener>() == null) cam.gameObject.AddComponent<AudioListener>();
            Gameplay.CameraFit.Attach(cam);
            Gameplay.PostFx.Setup(cam);
        }

        /// <summary>Singleton DE ESCENA: sin un EventSystem ningún botón responde.</summary>
        static void SetupEventSystem()
        {
            if (Object.FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>() != null) return;
            GameObject es = new GameObject("EventSystem");
            es.AddComponent<UnityEngine.EventSystems.EventSystem>();
            es.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
        }

        void BuildUi()
        {
            GameObject root = new GameObject("Canvas", typeof(RectTransform));
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 5;
            canvas.sortingOrder = 50;                          // por encima del cielo y la escena

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            root.AddComponent<GraphicRaycaster>();

            RectTransform ui = (RectTransform)root.transform;

            // Titulo y lema: anclados arriba a la izquierda
            UiKit.Place(UiKit.LocLabel(ui, "Title", "title", 130, TextAnchor.UpperLeft, UiTheme.Ice).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(140, -100), new Vector2(1100, 170));
            UiKit.Place(UiKit.LocLabel(ui, "Tagline", "tagline", 34, TextAnchor.UpperLeft, UiTheme.Cyan).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(146, -258), new Vector2(1100, 50));

            // Panel principal: filas de 72px, paso de 90px (82px con filas de continuar), anclado a la izquierda
            mainPanel = UiKit.Rect("MainPanel", ui);
            bool endlessUnlocked = GameModes.EndlessUnlocked;
            bool saveCampaign = Gameplay.RunSave.Exists(GameMode.Campaign);
            bool saveEndless = endlessUnlocked && Gameplay.RunSave.Exists(GameMode.Endless);
            int mainBtns = 5 + (saveCampaign ? 1 : 0) + (saveEndless ? 1 : 0);
            float bH = mainBtns <= 5 ? 90f : 82f;
            UiKit.Place(mainPanel,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(140, -320), new Vector2(700, (mainBtns - 1) * bH + 72));
            Vector2 sz = new Vector2(700, 72);

            float y = 0f;
            // arriba = CONTINUAR la campaña guardada. Aparece solo con save real.
            if (saveCampaign)
            {
                resume = MenuRow.Create(mainPanel, "ContinueCampaign", new Vector2(0, -y), sz);
                resume.Label = () => Loc.T("menu.continue.campaign") + "   "
                    + string.Format(Loc.T("menu.continue.wave"), Gameplay.RunSave.SavedWave(GameMode.Campaign) + 1);
                resume.ActivateSound = SfxId.GameStart;
                resume.OnActivate = () => StartGame(GameMode.Campaign, true);
                y += bH;
            }
            play = MenuRow.Create(mainPanel, "Campaign", new Vector2(0, -y), sz);
            play.Label = () => NewLabel(play, saveCampaign ? "menu.newcampaign" : "menu.campaign");
            play.ActivateSound = saveCampaign ? SfxId.GameStart : SfxId.MenuConfirm;
            play.OnActivate = () => NewGame(GameMode.Campaign, play, saveCampaign);
            y += bH;

            if (saveEndless)
            {
                resumeEndless = MenuRow.Create(mainPanel, "ContinueEndless", new Vector2(0, -y), sz);
                resumeEndless.Label = () => Loc.T("menu.continueEndless") + "   "
                    + string.Format(Loc.T("menu.continue.wave"), Gameplay.RunSave.SavedWave(GameMode.Endless) + 1);
                resumeEndless.ActivateSound = SfxId.GameStart;
                resumeEndless.OnActivate = () => StartGame(GameMode.Endless, true);
                y += bH;
            }

            endlessRow = MenuRow.Create(mainPanel, "Endless", new Vector2(0, -y), sz);
            endlessRow.Label = () => endlessUnlocked
                ? NewLabel(endlessRow, saveEndless ? "menu.newendless" : "menu.endless")
                : Loc.T("menu.endless.locked");
            endlessRow.Locked = () => !endlessUnlocked;
            endlessRow.ActivateSound = saveEndless ? SfxId.GameStart : SfxId.MenuConfirm;
            endlessRow.OnActivate = () => NewGame(GameMode.Endless, endlessRow, saveEndless);
            y += bH;

            options = MenuRow.Create(mainPanel, "Options", new Vector2(0, -y), sz);
            options.Label = () => Loc.T("menu.options");
            options.OnActivate = () => Show(true, language != null ? language : volume);
            y += bH;

            credits = MenuRow.Create(mainPanel, "Credits", new Vector2(0, -y), sz);
            credits.Label = () => Loc.T("menu.credits");
            credits.OnActivate = () => ShowCredits(true);
            y += bH;

            quit = MenuRow.Create(mainPanel, "Quit", new Vector2(0, -y), sz);
            quit.Label = () => Loc.T("menu.quit");
            quit.ActivateSound = SfxId.GameQuit;
            quit.OnActivate = () => Invoke(nameof(Quit), 0.45f);

            // Notas de modo: una bajo el menú principal y otra a la derecha
            noteCard = UiKit.Card(ui, "NoteCard");
            UiKit.Place(noteCard.rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(140, -838), new Vector2(700, 90));
            noteLabel = UiKit.CardLabel(noteCard, 34, TextAnchor.MiddleLeft, UiTheme.Ice);
            noteCard.gameObject.SetActive(false);

            noteCardR = UiKit.Card(ui, "NoteCardRight");
            UiKit.Place(noteCardR.rectTransform,
                new Vector2(0.74f, 0), new Vector2(0.74f, 0), new Vector2(0.5f, 0),
                new Vector2(0, 70), new Vector2(700, 90));
            noteLabelR = UiKit.CardLabel(noteCardR, 34, TextAnchor.MiddleCenter, UiTheme.Ice);
            noteCardR.gameObject.SetActive(false);

            // ---- Panel de opciones: 72px height, 18px gap ----
            optionsPanel = UiKit.Rect("OptionsPanel", ui);
            UiKit.Place(optionsPanel,
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(140, -90), new Vector2(820, 640));
            Vector2 osz = new Vector2(820, 72);

            UiKit.Place(UiKit.LocLabel(optionsPanel, "Title", "options.title", 44, TextAnchor.LowerLeft, UiTheme.Ice).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 0), new Vector2(820, 60));

            // Filas ordenadas de arriba abajo, con gap 18px
            float iy = -70f;
            if (Loc.Available.Count > 1)
            {
                language = MenuRow.Create(optionsPanel, "Language", new Vector2(0, iy), osz);
                language.Label = () => Loc.T("options.language") + ":   <  " + Loc.NativeName(Loc.Code) + "  >";
                language.OnStep = StepLanguage;
                iy -= 90f;
            }

            volume = MenuRow.Create(optionsPanel, "Music", new Vector2(0, iy), osz);
            volume.Label = () => Loc.T("options.music") + ":   " + Mathf.RoundToInt(GameSettings.MusicVolume * 100f) + " %";
            volume.Bar = () => GameSettings.MusicVolume;
            volume.OnStep = (d) =>
            {
                GameSettings.MusicVolume = Mathf.Round((GameSettings.MusicVolume + d * 0.1f) * 10f) / 10f;
                Sfx.Play(SfxId.MenuTick, 1f, 0.7f + GameSettings.MusicVolume * 0.8f);
            };
            iy -= 90f;

            sounds = MenuRow.Create(optionsPanel, "Sounds", new Vector2(0, iy), osz);
            sounds.Label = () => Loc.T("options.sounds") + ":   " + Mathf.RoundToInt(GameSettings.SfxVolume * 100f) + " %";
            sounds.Bar = () => GameSettings.SfxVolume;
            sounds.OnStep = (d) =>
            {
                GameSettings.SfxVolume = Mathf.Round((GameSettings.SfxVolume + d * 0.1f) * 10f) / 10f;
                Sfx.Play(SfxId.MenuTick, 1f, 0.7f + GameSettings.SfxVolume * 0.8f);
            };
            iy -= 90f;

            glow = MenuRow.Create(optionsPanel, "Glow", new Vector2(0, iy), osz);
            glow.Label = () => Loc.T("options.glow") + ":   <  " + Loc.T(GameSettings.Glow ? "options.on" : "options.off") + "  >";
            glow.OnStep = (d) =>
            {
                GameSettings.Glow = !GameSettings.Glow;
                Gameplay.PostFx.Apply();     // al momento, no hace falta recargar
                Sfx.Play(GameSettings.Glow ? SfxId.MenuConfirm : SfxId.MenuTick);
            };
            iy -= 90f;

            fullscreen = MenuRow.Create(optionsPanel, "Fullscreen", new Vector2(0, iy), osz);
            fullscreen.Label = () => Loc.T("options.fullscreen") + ":   <  " + Loc.T(GameSettings.Fullscreen ? "options.on" : "options.off") + "  >";
            fullscreen.OnStep = (d) =>
            {
                GameSettings.Fullscreen = !GameSettings.Fullscreen;
                Sfx.Play(GameSettings.Fullscreen ? SfxId.MenuConfirm : SfxId.MenuTick);
            };
            iy -= 90f;

            shake = MenuRow.Create(optionsPanel, "Shake", new Vector2(0, iy), osz);
            shake.Label = () => Loc.T("options.shake") + ":   <  " + Loc.T(GameSettings.Shake ? "options.on" : "options.off") + "  >";
            shake.OnStep = (d) =>
            {
                GameSettings.Shake = !GameSettings.Shake;
                Sfx.Play(GameSettings.Shake ? SfxId.MenuConfirm : SfxId.MenuTick);
            };

            // Marcadores de foco en las filas del menú principal (ver MenuRow.EnableMarker)
            foreach (MenuRow mr in mainPanel.GetComponentsInChildren<MenuRow>(true)) mr.EnableMarker();

            // ---- Panel de créditos: viewport con máscara, contenido sube con la rueda ----
            creditsPanel = UiKit.Rect("CreditsPanel", ui);
            UiKit.Place(creditsPanel,
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(140, -90), new Vector2(1500, 560));
            UiKit.Place(UiKit.LocLabel(creditsPanel, "Title", "credits.title", 44, TextAnchor.LowerLeft, UiTheme.Ice).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 0), new Vector2(1500, 60));
            RectTransform viewport = UiKit.Rect("Viewport", creditsPanel);
            UiKit.Place(viewport,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, -90), new Vector2(1500, CreditsViewHeight));
            viewport.gameObject.AddComponent<RectMask2D>();
            UnityEngine.UI.Text ct = UiKit.Label(viewport, "Text", CreditsText(), 34, TextAnchor.UpperLeft, UiTheme.Ice);
            ct.horizontalOverflow = HorizontalWrapMode.Wrap;
            ct.verticalOverflow = VerticalWrapMode.Overflow;
            UiKit.Place(ct.rectTransform, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(0, 0), new Vector2(1400, 300));
            ct.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            creditsText = ct.rectTransform;

            // Décor de fondo. El campo estrellado lo pinta MenuBackdrop en world
            // space (tras las formas), no aqui: un fondo de Canvas taparia el cielo.

            // Cuadrícula de ingeniería sutil (cian al 4%)
            Graphic gridGfx = UiKit.Gfx<HudGrid>(ui, "Grid");
            gridGfx.color = new Color(0.20f, 0.88f, 1.00f, 0.045f);
            UiKit.Place(gridGfx.rectTransform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            gridGfx.rectTransform.SetAsFirstSibling();

            // Corchetes HUD de esquina en pantalla completa (margen 36px)
            HudBrackets bracketsGfx = UiKit.Gfx<HudBrackets>(ui, "ScreenBrackets");
            RectTransform bracketsRt = bracketsGfx.rectTransform;
            UiKit.Place(bracketsRt, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            bracketsRt.offsetMin = new Vector2(36f, 36f);
            bracketsRt.offsetMax = new Vector2(-36f, -36f);
            bracketsGfx.color = new Color(0.20f, 0.88f, 1.00f, 0.85f);
            bracketsGfx.Length = 64f;
            bracketsGfx.Thickness = 3f;
            bracketsRt.SetAsFirstSibling();

            // Regla técnica inferior izquierda
            Graphic rulerGfx = UiKit.Gfx<HudRuler>(ui, "BottomRuler");
            RectTransform rulerRt = rulerGfx.rectTransform;
            UiKit.Place(rulerRt, new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(140, 112), new Vector2(560, 18));
            rulerGfx.color = new Color(0.20f, 0.88f, 1.00f, 0.45f);
            rulerRt.SetAsFirstSibling();

            // Pauta de mando abajo a la izquierda
            hintBar = HintBar.Create(ui, "Hints", "hint.main", 34, TextAnchor.LowerLeft,
                new Color(0.62f, 0.62f, 0.66f));
            UiKit.Place(hintBar.rectTransform,
                new Vector2(0, 0), new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(140, 30), new Vector2(1200, 64));
        }

        /// <summary>Resources/Credits.txt: líneas que empiezan por # son
        /// instrucciones y no se pintan. Una línea en blanco = un salto de
        /// párrafo; varias seguidas se colapsan en uno.</summary>
        static string CreditsText()
        {
            TextAsset asset = UnityEngine.Resources.Load<TextAsset>("Credits");
            if (asset == null) return "";
            StringBuilder sb = new StringBuilder();
            bool blank = true;   // colapsa líneas en blanco consecutivas y las del principio
            foreach (string raw in asset.text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.Length == 0) { if (!blank) sb.Append('\n'); blank = true; continue; }
                sb.Append(line).Append('\n');
                blank = false;
            }
            return sb.ToString();
        }

        /// <summary>Recorta el texto al hueco y lo coloca: scroll 0 = arriba.</summary>
        void ApplyCreditsScroll()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(creditsText);
            float max = Mathf.Max(0f, creditsText.rect.height - CreditsViewHeight + 20f);
            creditsScroll = Mathf.Clamp(creditsScroll, 0f, max);
            creditsText.anchoredPosition = new Vector2(0f, creditsScroll);
        }

        void ShowCredits(bool open)
        {
            inCredits = open;
            mainPanel.gameObject.SetActive(!open);
            creditsPanel.gameObject.SetActive(open);
            if (backdrop != null) backdrop.SetVisible(!open);  // campo de estrellas solo en el menú
            if (open) { creditsScroll = 0f; ApplyCreditsScroll(); }
            optionsPanel.gameObject.SetActive(false);
            inOptions = false;
            UpdateHint();
            if (open) { lastSelected = null; if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null); }
            else Select(credits.gameObject);
        }

        /// <summary>Ciclo de idioma: cambia en caliente y gira la lista de los que hay.</summary>
        void StepLanguage(int dir)
        {
            var list = Loc.Available;
            if (list.Count < 2) return;
            int i = 0;
            for (int k = 0; k < list.Count; k++) if (list[k].Code == Loc.Code) i = k;
            i = (i + dir + list.Count) % list.Count;
            Loc.Set(list[i].Code);
            Sfx.Play(SfxId.MenuTick);
        }

        void Show(bool optionsOpen, MenuRow select)
        {
            inOptions = optionsOpen;
            inCredits = false;
            mainPanel.gameObject.SetActive(!optionsOpen);
            optionsPanel.gameObject.SetActive(optionsOpen);
            if (creditsPanel != null) creditsPanel.gameObject.SetActive(false);
            UpdateHint();
            Select(select.gameObject);
        }

        /// <summary>Pauta según el panel abierto: créditos (volver), opciones
        /// (cambiar valor de la línea en foco) o menú principal.</summary>
        void UpdateHint()
        {
            if (hintBar != null) hintBar.SetKey(inCredits ? "hint.back"
                : (inOptions ? "hint.line" : "hint.main"));
        }

        /// <summary>Mueve el foco a la fila dada y la recuerda como la última en foco.</summary>
        void Select(GameObject go)
        {
            MenuRow.QuietUntil = Time.unscaledTime + 0.1f;    // el rebote de UpdateSelection no cuenta (MenuRow)
            lastSelected = go;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(go);
        }

        void Quit() => Application.Quit();

        void Update()
        {
            var es = EventSystem.current;
            if (es == null) return;

            // Nunca deja de haber foco: si se limpia, vuelve el ultimo en foco
            if (es.currentSelectedGameObject == null && lastSelected != null && lastSelected.activeInHierarchy)
                es.SetSelectedGameObject(lastSelected);
            else if (es.currentSelectedGameObject != null) lastSelected = es.currentSelectedGameObject;

            if (inCredits && creditsText != null)
            {
                // Créditos scrollables: flechas/stick libres (no hay control en
                // axis, así que esto no mueve ningún foco); PageUp/PageDown de
                // una página, Home/End al principio/final.
                float axis = 0f;
                float dt = Time.unscaledDeltaTime;
                var kb = Keyboard.current;
                var gp = Gamepad.current;
                if (kb != null)
                {
                    if (kb.downArrowKey.isPressed || kb.sKey.isPressed) axis -= 1f;
                    if (kb.upArrowKey.isPressed || kb.wKey.isPressed) axis += 1f;
                }
                if (gp != null)
                {
                    axis += gp.leftStick.y.ReadValue();
                    if (gp.dpad.down.isPressed) axis -= 1f;
                    if (gp.dpad.up.isPressed) axis += 1f;
                }
                float dScroll = -axis * 600f * dt;
                if (kb != null)
                {
                    if (kb.pageDownKey.wasPressedThisFrame) dScroll += 387f;  // una página
                    if (kb.pageUpKey.wasPressedThisFrame) dScroll -= 387f;
                    if (kb.homeKey.wasPressedThisFrame) dScroll -= 1e5f;
                    if (kb.endKey.wasPressedThisFrame) dScroll += 1e5f;
                }
                var mouse = Mouse.current;
                if (mouse != null) dScroll -= mouse.scroll.ReadValue().y * 80f;
                if (dScroll != 0f)
                {
                    creditsScroll += dScroll;
                    ApplyCreditsScroll();
                }
            }

            if (noteCard != null)
            {
                string noteKey = "", noteRightKey = "";
                if (!inOptions && !inCredits && lastSelected != null)
                {
                    bool campOnFocus = (resume != null && lastSelected == resume.gameObject)
                                   || (play != null && lastSelected == play.gameObject);
                    if (campOnFocus)
                        noteRightKey = "menu.note.tree";
                    else if ((endlessRow != null && lastSelected == endlessRow.gameObject)
                          || (resumeEndless != null && lastSelected == resumeEndless.gameObject))
                        noteRightKey = GameModes.EndlessUnlocked ? "menu.note.endless" : "menu.note.endless.locked";
                }

                noteLabel.text = noteKey.Length > 0 ? Loc.T(noteKey) : "";
                UiKit.FitCard(noteCard, noteLabel, 700f, 700f);

                noteLabelR.text = noteRightKey.Length > 0 ? Loc.T(noteRightKey) : "";
                UiKit.FitCard(noteCardR, noteLabelR, 760f, 420f);

                // Alza la tarjeta derecha para no pisar el campo espacial.
                if (backdrop != null && backdrop.TryGetLayout(out float x01, out float y01))
                {
                    RectTransform noteRtR = noteCardR.rectTransform;
                    noteRtR.anchorMin = noteRtR.anchorMax = new Vector2(x01, 0f);
                    noteRtR.anchoredPosition = new Vector2(0f, Mathf.Max(70f, (y01 - 0.02f) * 1080f - noteRtR.sizeDelta.y));
                }
            }

            // Escape / B va atras: cierra Opciones o Creditos y vuelve al menu principal.
            bool back = (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                     || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame);
            if (back && inOptions)
            {
                Sfx.Play(SfxId.MenuBack);
                Show(false, options);
            }
            else if (back && inCredits)
            {
                Sfx.Play(SfxId.MenuBack);
                ShowCredits(false);
            }
        }
    }
}
