/*
 * Pause menu that builds its own canvas in Awake and keeps it hidden until Open. Open stores the
 * current timeScale and sets it to 0; Close restores it and records the frame it closed on. The
 * canvas holds three panels (pause, options and a leave-to-menu confirmation), and Show activates
 * exactly one of them and selects a row in it. Update polls Escape, Start and the east pad button:
 * while closed they open the menu, and while open they step back one level. The static IsOpen and
 * ClosedFrame let other code check the menu's state, the same way this code checks the shop and
 * ascend menus.
 */
using System;
using Perimetro.Audio;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Menú de pausa: Retomar, Guardar, Opciones (música, sonidos, brillo, pantalla completa, sacudida de cámara)
    /// y un aviso antes de volver al menú principal. El tiempo del juego se congela mientras está abierto.
    /// Funciona con teclado y mando.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        /// <summary>
        /// Shared width for the panels, their titles, the rows and the confirmation text.
        /// </summary>
        const float W = 700f;

        GameObject root;
        RectTransform pausePanel, optionsPanel, confirmPanel;
        MenuRow resume, saveRow, options, toMenu;
        MenuRow music, sounds, glow, fullscreen, shake;
        MenuRow yes, no;
        /// <summary>
        /// The row to reselect when a mouse click leaves nothing selected.
        /// </summary>
        GameObject lastSelected;
        /// <summary>
        /// The timeScale in effect before Open. Close and OnDestroy put it back.
        /// </summary>
        float prevScale = 1f;
        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Time.frameCount of the last Close. Other code can compare against it so that the key
        /// press that closed the pause is not also read as an open on the same frame.
        /// </summary>
        public static int ClosedFrame = -1;

        void Awake()
        {
            SetupEventSystem();
            Build();
            // The canvas is built at load but stays hidden until Open.
            root.SetActive(false);
            IsOpen = false;
        }

        void OnDestroy()
        {
            // Si el menú se destruye abierto, no nos quedamos congelados.
            if (IsOpen) Time.timeScale = prevScale;
            // Cleared unconditionally because IsOpen is static and would otherwise outlive this
            // instance.
            IsOpen = false;
        }

        /// <summary>
        /// El teclado y el mando mueven la selección con el sistema de eventos; un canvas sin él no responde. Si ya existe no se crea otro.
        /// </summary>
        static void SetupEventSystem()
        {
            if (FindFirstObjectByType<EventSystem>() != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            // AssignDefaultActions gives the module the Input System's default UI actions, so
            // navigation works without a project-specific action asset.
            go.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
        }

        // ------------------------------------------------------------------ construcción
        void Build()
        {
            root = new GameObject("PauseCanvas", typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            // The canvas renders through the main camera at a distance of 5. A sorting order of
            // 100 puts it above canvases with a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 5f;
            canvas.sortingOrder = 100;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 0.5 blends width and height scaling against the 1920×1080 reference, so
            // neither screen axis alone decides the scale.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            var rect = (RectTransform)root.transform;

            // Telón de oscurecimiento con rejilla encima.
            var dim = UiKit.Block(rect, "Dim", new Color(0.01f, 0.04f, 0.08f, 0.95f));
            // The grid is added first, then the dim image is stretched to cover the whole screen.
            UiKit.GridOver(dim.rectTransform);
            dim.rectTransform.anchorMin = Vector2.zero;
            dim.rectTransform.anchorMax = Vector2.one;
            dim.rectTransform.offsetMin = Vector2.zero;
            dim.rectTransform.offsetMax = Vector2.zero;

            pausePanel = Panel(rect, "Pause", 500f, "pause.title", 76);
            // Resume closes the menu and plays the back sound rather than the confirm sound.
            resume = Row(pausePanel, 0, () => Loc.T("pause.resume"), Close, SfxId.MenuBack);
            saveRow = Row(pausePanel, 1, SaveLabel, DoSave, SfxId.MenuConfirm);
            options = Row(pausePanel, 2, () => Loc.T("menu.options"), ShowOptions, SfxId.MenuConfirm);
            toMenu = Row(pausePanel, 3, () => Loc.T("pause.menu"), ShowConfirm, SfxId.MenuConfirm);

            optionsPanel = Panel(rect, "Options", 680f, "options.title", 60);
            // Option rows have no activate action and change only through OnStep, which receives a
            // direction d.
            music = Row(optionsPanel, 0, () => Loc.T("options.music") + ":   " + Mathf.RoundToInt(GameSettings.MusicVolume * 100f) + " %", null, SfxId.MenuTick);
            music.Bar = () => GameSettings.MusicVolume;
            music.OnStep = d =>
            {
                // Rounding to one decimal keeps the volume on tenth steps. For example, 0.7 + 0.1
                // becomes exactly 0.8 rather than a floating-point near miss.
                GameSettings.MusicVolume = Mathf.Round((GameSettings.MusicVolume + d * 0.1f) * 10f) / 10f;
                // The tick's last argument rises with the new volume, from 0.7 at 0 to 1.5 at 1.
                Sfx.Play(SfxId.MenuTick, 1f, 0.7f + GameSettings.MusicVolume * 0.8f);
            };
            sounds = Row(optionsPanel, 1, () => Loc.T("options.sounds") + ":   " + Mathf.RoundToInt(GameSettings.SfxVolume * 100f) + " %", null, SfxId.MenuTick);
            sounds.Bar = () => GameSettings.SfxVolume;
            sounds.OnStep = d =>
            {
                GameSettings.SfxVolume = Mathf.Round((GameSettings.SfxVolume + d * 0.1f) * 10f) / 10f;
                Sfx.Play(SfxId.MenuTick, 1f, 0.7f + GameSettings.SfxVolume * 0.8f);
            };
            glow = Row(optionsPanel, 2, () => Loc.T("options.glow") + ":   <  " + Loc.T(GameSettings.Glow ? "options.on" : "options.off") + "  >", null, SfxId.MenuTick);
            // Toggle rows flip their setting whatever the sign of d. Glow also calls PostFx.Apply
            // right away.
            glow.OnStep = d => { GameSettings.Glow = !GameSettings.Glow; PostFx.Apply(); Sfx.Play(GameSettings.Glow ? SfxId.MenuToggleOn : SfxId.MenuToggleOff); };
            fullscreen = Row(optionsPanel, 3, () => Loc.T("options.fullscreen") + ":   <  " + Loc.T(GameSettings.Fullscreen ? "options.on" : "options.off") + "  >", null, SfxId.MenuTick);
            fullscreen.OnStep = d => { GameSettings.Fullscreen = !GameSettings.Fullscreen; Sfx.Play(GameSettings.Fullscreen ? SfxId.MenuToggleOn : SfxId.MenuToggleOff); };
            shake = Row(optionsPanel, 4, () => Loc.T("options.shake") + ":   <  " + Loc.T(GameSettings.Shake ? "options.on" : "options.off") + "  >", null, SfxId.MenuTick);
            shake.OnStep = d => { GameSettings.Shake = !GameSettings.Shake; Sfx.Play(GameSettings.Shake ? SfxId.MenuToggleOn : SfxId.MenuToggleOff); };

            confirmPanel = Panel(rect, "Confirm", 450f, "pause.confirm.title", 56);
            var question = UiKit.LocLabel(confirmPanel, "Text", "pause.confirm.text", 34, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.74f, 1f));
            // The question sits 120 below the top. The yes and no rows use indices 2 and 3 (y =
            // -310 and -400) so they land below it.
            UiKit.Place(question.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -120f), new Vector2(W, 60f));
            yes = Row(confirmPanel, 2, () => Loc.T("pause.yes"), LeaveToMenu, SfxId.MenuConfirm);
            // No goes back to the pause panel with the leave-to-menu row selected again.
            no = Row(confirmPanel, 3, () => Loc.T("pause.no"), () => ShowPause(toMenu), SfxId.MenuBack);

            // Pistas abajo, siempre visibles.
            var hints = HintBar.Create(rect, "Hints", "hint.line", 34, TextAnchor.LowerCenter, UiTheme.IceDim);
            UiKit.Place(hints.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(1400f, 64f));
        }

        /// <summary>
        /// Una tarjeta del menú: título arriba y la lista debajo. Se crea oculta.
        /// </summary>
        static RectTransform Panel(RectTransform parent, string name, float height, string titleKey, int titleSize)
        {
            var panel = UiKit.Rect(name, parent);
            UiKit.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(W, height));

            var title = UiKit.LocLabel(panel, "Title", titleKey, titleSize, TextAnchor.UpperCenter, UiTheme.Ice);
            UiKit.Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(W, 110f));
            panel.gameObject.SetActive(false);
            return panel;
        }

        /// <summary>
        /// Saving needs both a wave spawner and a game state, so it is possible only during a run.
        /// </summary>
        static bool CanSave => WaveSpawner.Instance != null && GameState.Instance != null;

        /// <summary>
        /// Starts well in the past so the "saved" text does not show at launch: at time 0, 0 -
        /// (-10) = 10 is not under 2.5.
        /// </summary>
        static float savedAt = -10f;

        static string SaveLabel()
        {
            // Uses unscaled time because timeScale is 0 while the menu is open. The confirmation
            // shows for 2.5 seconds after a save.
            if (Time.unscaledTime - savedAt < 2.5f) return Loc.T("pause.save.done");
            if (!CanSave) return Loc.T("pause.save");
            // During an intermission the label names the coming wave. For example, wave 4 in
            // intermission shows 5.
            int wave = WaveSpawner.Instance.InIntermission ? GameState.Instance.Wave + 1 : GameState.Instance.Wave;
            return Loc.T("pause.save") + "   " + string.Format(Loc.T("menu.continue.wave"), wave);
        }

        static void DoSave()
        {
            // Without a run to save, only the back sound plays and nothing is written.
            if (!CanSave) { Sfx.Play(SfxId.MenuBack); return; }
            RunSave.Save();
            savedAt = Time.unscaledTime;
        }

        static MenuRow Row(RectTransform panel, int index, Func<string> label, Action activate, SfxId sound)
        {
            // Rows stack downward from y = -130 in steps of 90. For example, index 3 sits at -400.
            var row = MenuRow.Create(panel, "Row" + index, new Vector2(0f, -130f - index * 90f), new Vector2(W, 72f));
            row.Label = label;
            row.OnActivate = activate;
            row.ActivateSound = sound;
            return row;
        }

        // ------------------------------------------------------------------ abrir / cerrar
        public void Open()
        {
            // Guards against a second Open overwriting prevScale with the 0 already in effect.
            if (IsOpen) return;
            IsOpen = true;
            prevScale = Time.timeScale;
            Time.timeScale = 0f;       // el juego se detiene
            root.SetActive(true);
            ShowPause(resume);
            Sfx.Play(SfxId.MenuConfirm);
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            Time.timeScale = prevScale;
            IsOpen = false;
            // Stamped so other menus checking this value can ignore the same key press on this
            // frame.
            ClosedFrame = Time.frameCount;
        }

        void ShowPause(MenuRow select) => Show(pausePanel, select);
        void ShowOptions() => Show(optionsPanel, music);
        /// <summary>
        /// The confirmation opens with No selected, so an accidental confirm press does not leave
        /// the run.
        /// </summary>
        void ShowConfirm() => Show(confirmPanel, no);   // por defecto: no
        void Show(RectTransform panel, MenuRow select)
        {
            // Exactly one of the three panels is left active.
            pausePanel.gameObject.SetActive(panel == pausePanel);
            optionsPanel.gameObject.SetActive(panel == optionsPanel);
            confirmPanel.gameObject.SetActive(panel == confirmPanel);
            // Measured on unscaled time so the window still runs out while the game is frozen.
            MenuRow.QuietUntil = Time.unscaledTime + 0.1f;
            lastSelected = select.gameObject;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(select.gameObject);
        }

        void LeaveToMenu()
        {
            // Forces 1 rather than prevScale.
            Time.timeScale = 1f;       // si no, el menú principal nacería congelado
            // Cleared before the scene change so that OnDestroy, when it runs, does not overwrite
            // the 1 with prevScale.
            IsOpen = false;
            SceneManager.LoadScene("MainMenu");
        }

        void Back()
        {
            // Options and the confirmation both return to the pause panel, each reselecting the
            // row that opened it. From the pause panel itself, Back closes the menu.
            if (optionsPanel.gameObject.activeSelf) { Sfx.Play(SfxId.MenuBack); ShowPause(options); }
            else if (confirmPanel.gameObject.activeSelf) { Sfx.Play(SfxId.MenuBack); ShowPause(toMenu); }
            else { Sfx.Play(SfxId.MenuBack); Close(); }
        }

        void Update()
        {
            // While the HUD is blocking, the menu neither opens nor handles input.
            if (GameHud.Blocking) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            bool start = (kb != null && kb.escapeKey.wasPressedThisFrame) || (pad != null && pad.startButton.wasPressedThisFrame);
            // Only the pad has a separate cancel button, because Escape already counts as start.
            bool cancel = pad != null && pad.buttonEast.wasPressedThisFrame;    // B / Círculo: volver

            if (!IsOpen)
            {
                // ESC y Start abren la pausa, que es donde está Opciones.
                if (start && !ShopMenu.IsOpen && !AscendMenu.IsOpen
                  && Time.frameCount != ShopMenu.ClosedFrame && Time.frameCount != AscendMenu.ClosedFrame)
                    Open();
                return;
            }

            // While open, start acts as back, so Escape in the options panel returns to the pause
            // panel instead of closing.
            if (start || cancel)
            {
                Back();
                return;
            }

            // Si el ratón deja la selección vacía, se la devolvemos a la última opción tocada.
            var es = EventSystem.current;
            if (es == null) return;
            // Clicking empty space clears the selection. Restoring the last row keeps keyboard and
            // pad navigation working, but only if that row is still active.
            if (es.currentSelectedGameObject == null && lastSelected != null && lastSelected.activeInHierarchy)
                es.SetSelectedGameObject(lastSelected);
            else if (es.currentSelectedGameObject != null)
                lastSelected = es.currentSelectedGameObject;
        }
    }
}
