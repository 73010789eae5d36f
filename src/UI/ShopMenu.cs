using System.Collections.Generic;
using Perimetro.Audio;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Perimetro.UI
{
    // Tienda: tecla Tab (abierta desde cualquier fase, juego detenido).
    // El diagrama del hexágono es el selector de ranura; debajo, los avances/gastos,
    // y al final LA PUERTA HACIA EL ÁRBOL, que lleva a un tablero entero por su cuenta.
    public class ShopMenu : MonoBehaviour
    {
        // En qué cuadro se cerró el menú por última vez. La tienda y la pausa no pueden
        // abrirse en el mismo cuadro: abrirse las dos a la vez dejan pausado el
        // juego sin que nada se pueda cerrar.
        public static int ClosedFrame = -1;

        private const float W = 620f;

        private GameObject root;
        private RectTransform mainPanel;
        private RectTransform treePanel;
        private UpgradeTreeView treeView;
        private BaseDiagram diagram;
        private float prevScale = 1f;

        private MenuRow slotRow, placeRow, removeRow, upgradeRow, sideRow, treeRow;

        // Solo en el menú principal: las teclas disponibles. En el árbol no estorba.
        private HintColumn hintColumn;

        private Text coinsLabel;
        private float infoMaxWidth = 1500f;
        private Text infoLabel;
        private Image infoCard;
        private Image msgCard;
        private Text msgLabel;
        private ModuleType placeType;
        private string message = "";   // aviso pasajero: se lee en el mismo sitio en cualquier página
        private GameObject lastSelected;   // un clic del ratón puede vaciar la selección: hay que recordar cuál era
        private float messageUntil;

        // Claves de los tipos de módulo, en el orden del enum.
        private static readonly string[] ModuleNames =
        {
            "module.cannon", "module.shield", "module.collector",
            "module.laser", "module.mortar", "module.slower",
        };
        /// <summary>
        /// Taken from the enum, so ModuleNames must list one key per ModuleType in the same order,
        /// or the label lookup goes out of range.
        /// </summary>
        private static readonly int ModuleCount = System.Enum.GetValues(typeof(ModuleType)).Length;

        public static bool IsOpen { get; private set; }
        public static bool TreeOpen { get; private set; }   // la página del árbol está a la vista

        private void Awake()
        {
            Build();
            root.SetActive(false);
            IsOpen = false;
        }

        private void OnDestroy()
        {
            // Ver el comentario del mismo sitio en AscendMenu.
            if (IsOpen) Time.timeScale = prevScale;
            IsOpen = false;
        }

        private void Build()
        {
            root = new GameObject("ShopCanvas", typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 5f;
            canvas.sortingOrder = 90;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();

            var rt = (RectTransform)root.transform;
            var dim = UiKit.Block(rt, "Dim", new Color(0.01f, 0.04f, 0.08f, 0.95f));
            dim.rectTransform.anchorMin = Vector2.zero;
            dim.rectTransform.anchorMax = Vector2.one;
            dim.rectTransform.offsetMin = Vector2.zero;
            dim.rectTransform.offsetMax = Vector2.zero;
            UiKit.GridOver(dim.rectTransform);

            mainPanel = Panel(rt, "Main", 640f, "shop.title", 64);
            slotRow = Row(mainPanel, 0,
                () => Loc.T("shop.slot") + ":   <  "
                      + (BaseController.Instance.SelectedSlot + 1) + " / "
                      + BaseController.Instance.Sides + "  >",
                null, SfxId.MenuTick);
            slotRow.OnStep = dir =>
            {
                // The slot moves opposite to the step direction.
                BaseController.Instance.SelectSlot(-dir);
                Sfx.Play(SfxId.MenuTick);
            };
            placeRow = Row(mainPanel, 1, PlaceLabel, PlaceSelected);
            placeRow.OnStep = dir =>
            {
                // Adding ModuleCount before the modulo keeps the index from going negative when
                // stepping back from the first type: with six types, (0 - 1 + 6) % 6 = 5 wraps to
                // the last one.
                placeType = (ModuleType)(((int)placeType + dir + ModuleCount) % ModuleCount);
                Sfx.Play(SfxId.MenuTick);
            };
            removeRow = Row(mainPanel, 2, RemoveLabel, RemoveSelected);
            upgradeRow = Row(mainPanel, 3, UpgradeLabel, UpgradeSelected);
            sideRow = Row(mainPanel, 4, SideLabel, AddSide);
            treeRow = Row(mainPanel, 5, () => Loc.T("shop.tree"), ShowTree);
            treeRow.gameObject.SetActive(GameModes.TreeAllowed);
            // El menú va a la izquierda: el centro queda para el diagrama.
            UiKit.Place(mainPanel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f),
                        new Vector2(80f, 60f), new Vector2(W, 640f));

            diagram = new BaseDiagram(rt);

            // Página del árbol: tablero propio.
            treePanel = UiKit.Rect("Tree", rt);
            treePanel.anchorMin = Vector2.zero;
            treePanel.anchorMax = Vector2.one;
            treePanel.offsetMin = Vector2.zero;
            treePanel.offsetMax = Vector2.zero;

            // El fondo SÓLIDO y la cuadrícula: el juego sigue latiendo bajo la tienda.
            var opaque = UiKit.Block(treePanel, "OpaqueBack", UiTheme.Navy);
            opaque.rectTransform.anchorMin = Vector2.zero;
            opaque.rectTransform.anchorMax = Vector2.one;
            opaque.rectTransform.offsetMin = Vector2.zero;
            opaque.rectTransform.offsetMax = Vector2.zero;
            // The backdrop ignores raycasts, so clicks reach the nodes above it.
            opaque.raycastTarget = false;
            UiKit.GridOver(opaque.rectTransform);
            opaque.transform.SetAsFirstSibling();   // al fondo, DETRÁS de los nodos

            treeView = new UpgradeTreeView(treePanel, BuyNode);
            UiKit.Place(UiKit.LocLabel(treePanel, "Title", "shop.tree",
                        56, TextAnchor.UpperLeft, UiTheme.Ice).rectTransform,
                        new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(80f, -44f), new Vector2(900f, 80f));
            treePanel.gameObject.SetActive(false);

            coinsLabel = UiKit.Label(rt, "Coins", "", 44, TextAnchor.UpperRight, UiTheme.Orange);
            UiKit.Place(coinsLabel.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f),
                        new Vector2(1f, 1f), new Vector2(-80f, -50f), new Vector2(700f, 60f));

            infoCard = UiKit.Card(rt, "InfoCard");
            UiKit.Place(infoCard.rectTransform,
                        new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                        new Vector2(0f, 24f), new Vector2(600f, 80f));
            infoLabel = UiKit.CardLabel(infoCard, 34, TextAnchor.MiddleLeft, UiTheme.Ice);

            // Abajo en el centro, en su sitio y con sus bordes.
            msgCard = UiKit.Card(rt, "MessageCard");
            msgCard.rectTransform.anchorMin = msgCard.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            msgCard.rectTransform.pivot = new Vector2(0.5f, 0f);
            msgCard.rectTransform.anchoredPosition = new Vector2(0f, 24f);
            msgLabel = UiKit.CardLabel(msgCard, 34, TextAnchor.MiddleLeft, UiTheme.Orange);
            msgCard.gameObject.SetActive(false);

            hintColumn = HintColumn.Create(rt, "Hints", "hint.shop", 34, UiTheme.IceDim);
        }

        private static RectTransform Panel(RectTransform parent, string name, float height,
                                           string titleKey, int titleSize)
        {
            var rect = UiKit.Rect(name, parent);
            UiKit.Place(rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        new Vector2(0f, 60f), new Vector2(W, height));
            // El título ocupa su propia franja, arriba: la primera fila ya no se lo come.
            UiKit.Place(UiKit.LocLabel(rect, "Title", titleKey, titleSize,
                        TextAnchor.UpperCenter, UiTheme.Ice).rectTransform,
                        new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                        Vector2.zero, new Vector2(W, 100f));
            rect.gameObject.SetActive(false);
            return rect;
        }

        private static MenuRow Row(RectTransform panel, int index, System.Func<string> label,
                                   System.Action activate, SfxId sound = SfxId.MenuConfirm)
        {
            // Las filas, una bajo otra, empezando bajo el título.
            var row = MenuRow.Create(panel, "Row" + index,
                                     new Vector2(0f, -110f - index * 90f), new Vector2(W, 72f));
            row.Label = label;
            row.OnActivate = activate;
            row.ActivateSound = sound;
            return row;
        }

        private static BaseController B => BaseController.Instance;
        private static GameState G => GameState.Instance;

        private string PlaceLabel()
        {
            return Loc.T("shop.place") + ":   <  " + Loc.T(ModuleNames[(int)placeType]) + "  "
                 + Economy.ModuleCost(placeType, B.Count(placeType)) + "  >";
        }

        private string RemoveLabel()
        {
            var module = B.ModuleAt(B.SelectedSlot);
            if (module == null) return Loc.T("shop.remove") + "  (" + Loc.T("shop.empty") + ")";
            // The preview uses the module's recorded payment, not the current price of that type.
            return Loc.T("shop.remove") + "  (+" + Economy.Refund(module.Paid) + ")";
        }

        private string UpgradeLabel()
        {
            var module = B.ModuleAt(B.SelectedSlot);
            if (module == null) return Loc.T("shop.upgrade") + "  (" + Loc.T("shop.empty") + ")";
            if (module.AtMaxLevel)
                return Loc.T("shop.upgrade") + " " + Loc.T(ModuleNames[(int)module.Type]) + "  "
                     + module.Lvl + "  (" + Loc.T("shop.maxlevel") + ")";
            return Loc.T("shop.upgrade") + " " + Loc.T(ModuleNames[(int)module.Type]) + "  "
                 + module.Lvl + " > " + (module.Lvl + 1) + "  " + module.NextUpgradeCost;
        }

        private string SideLabel()
        {
            // The cap of six here must match the one in AddSide.
            if (B.Sides >= BaseController.MaxSides) return Loc.T("shop.side") + "  (" + Loc.T("shop.max") + ")";
            return Loc.T("shop.side") + "  " + Economy.SideCost(B.Sides);
        }

        private void PlaceSelected()
        {
            int slot = B.SelectedSlot;
            // Occupancy is checked before spending, so a failed placement never takes coins.
            if (B.ModuleAt(slot) != null) { Info(Loc.T("shop.occupied")); return; }
            // The price depends on how many of this type are already placed. It is passed to Place
            // so the module records what was paid.
            BigNumber cost = Economy.ModuleCost(placeType, B.Count(placeType));
            if (!G.TrySpend(cost)) { Info(Loc.T("shop.cheap")); return; }
            B.Place(placeType, slot, cost);
            // El avance salta la ranura que se acaba de ocupar: el menú siempre apunta a un hueco libre.
            B.SelectNextFreeSlot();
            Info("");
        }

        private void RemoveSelected()
        {
            if (B.ModuleAt(B.SelectedSlot) == null) { Info(Loc.T("shop.nothing")); return; }
            G.AddCoins(Economy.Refund(B.Remove(B.SelectedSlot)));
            Info("");
        }

        private void UpgradeSelected()
        {
            var module = B.ModuleAt(B.SelectedSlot);
            if (module == null) { Info(Loc.T("shop.nothing")); return; }
            if (module.AtMaxLevel) { Info(Loc.T("shop.maxlevel")); return; }
            if (!module.TryUpgrade()) { Info(Loc.T("shop.cheap")); return; }
            Info("");
        }

        private void AddSide()
        {
            if (B.Sides >= BaseController.MaxSides) { Info(string.Format(Loc.T("shop.sidesmax"), BaseController.MaxSides)); return; }
            if (!G.TrySpend(Economy.SideCost(B.Sides))) { Info(Loc.T("shop.cheap")); return; }
            B.AddSide();
            Info("");
        }

        private static string NeedText(UpgradeNode n)
        {
            // With one prerequisite, only it is named. Otherwise all parents are listed, since
            // owning any of them is enough.
            if (n.Requires != null) return Loc.T(UpgradeTree.Find(n.Requires).NameKey);
            // Fusión: hay que tener una de las dos ramas
            var names = new System.Collections.Generic.List<string>();
            foreach (var parent in n.Parents()) names.Add(Loc.T(UpgradeTree.Find(parent).NameKey));
            return string.Join(" / ", names);
        }

        private void BuyNode(UpgradeNode n)
        {
            if (n == null) return;
            // Any status not listed, such as Available, falls through to the purchase below.
            switch (G.Status(n))   // un solo sitio dice qué le falta a la mejora
            {
                case UpgradeStatus.Owned:
                    Info(Loc.T("shop.owned"));
                    Sfx.Play(SfxId.MenuBack);
                    return;
                case UpgradeStatus.Blocked:
                    Info(Loc.T("shop.locked") + ": " + NeedText(n));
                    Sfx.Play(SfxId.MenuBack);
                    return;
                case UpgradeStatus.NoCoins:
                    Info(Loc.T("shop.cheap"));
                    Sfx.Play(SfxId.MenuBack);
                    return;
                case UpgradeStatus.Excluded:
                    Info(Loc.T("shop.excluded") + ": " + Loc.T(UpgradeTree.Find(n.Excludes).NameKey));
                    Sfx.Play(SfxId.MenuBack);
                    return;
            }
            G.BuyUpgrade(n);
            Sfx.Play(SfxId.MenuConfirm);
            Info("");
        }

        private void Info(string text)
        {
            message = text;
            // Unscaled time, because the shop sets timeScale to 0 and scaled time would never
            // reach the deadline. An empty text clears any older warning at once.
            messageUntil = Time.unscaledTime + 3f;
        }

        // `tree` abre ya sobre el árbol (el acceso directo, B). Lo demás igual.
        public void Open(bool tree = false)
        {
            // A second Open while open would store the already-zeroed time scale in prevScale, and
            // Close would then leave the game frozen.
            if (IsOpen || PauseMenu.IsOpen || AscendMenu.IsOpen) return;
            // Re-read on every open so the tree row follows the current game mode.
            treeRow.gameObject.SetActive(GameModes.TreeAllowed);
            IsOpen = true;
            // Saved before zeroing so Close and OnDestroy put back whatever scale was running, not
            // a fixed 1.
            prevScale = Time.timeScale;
            Time.timeScale = 0f;
            root.SetActive(true);
            if (tree && GameModes.TreeAllowed) ShowTree(); else ShowMain();
            Sfx.Play(SfxId.MenuConfirm);
        }

        public void Close()
        {
            // WASD vuelve a navegar, esté o no abierta la tienda.
            SetWasdNavigation(true);
            if (!IsOpen) return;
            root.SetActive(false);
            Time.timeScale = prevScale;
            IsOpen = false;
            TreeOpen = false;
            ClosedFrame = Time.frameCount;
        }

        private void ShowMain()
        {
            // Focus starts on Place for an empty slot and on Upgrade for an occupied one, the
            // action that applies there.
            Show(mainPanel, B.ModuleAt(B.SelectedSlot) == null ? placeRow : upgradeRow);
        }

        private void ShowTree()
        {
            // Rebuilt before choosing focus, so FirstAvailableNode scans nodes that reflect
            // current purchases.
            treeView.Rebuild(B, G);
            Show(treePanel, FirstAvailableNode());
        }

        // El foco va a la primera mejora disponible. Sin ninguna disponible, al primer nodo.
        private Selectable FirstAvailableNode()
        {
            foreach (var view in treeView.Nodes)
                if (G.Status(view.Node) == UpgradeStatus.Available) return view;
            return treeView.First;
        }

        // Recoloca la tarjeta de información y adapta su anchura máxima.
        private void PlaceInfo(bool tree)
        {
            var rt = infoCard.rectTransform;
            if (tree)   // tablero del árbol: abajo a la derecha
            {
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(1f, 0f);
                rt.anchoredPosition = new Vector2(-24f, 24f);
                infoMaxWidth = 760f;
            }
            else        // menú de la base: a la derecha del diagrama
            {
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
                rt.pivot = new Vector2(1f, 0.5f);
                rt.anchoredPosition = new Vector2(-50f, -20f);
                infoMaxWidth = 400f;
            }
        }

        // Pega la tarjeta a su nodo: de los huecos alrededor del nodo elige el que menos
        // se sale del tablero y menos tapa a los vecinos, las ramas, el hub y las teclas.
        private void PlaceInfoAtNode(TreeNodeView node)
        {
            // All rectangles below are in the board's local space, since the card is placed
            // relative to its own parent.
            var board = (RectTransform)infoCard.transform.parent;
            var area = board.rect;
            var rt = infoCard.rectTransform;
            var card = rt.sizeDelta;
            var here = node.BoundsIn(board);

            var estorbos = new List<Rect>();
            foreach (var other in treeView.Nodes)
                if (other != node) estorbos.Add(other.BoundsIn(board));

            // La columna de teclas, abajo a la izquierda.
            estorbos.Add(new Rect(area.xMin, area.yMin, hintColumn.Width + 20, hintColumn.Height + 20));
            estorbos.Add(treeView.HubBoundsIn(board));   // el Origen no se tapa
            // Las etiquetas de las ramas también estorban.
            var nodes = treeView.Nodes.Count > 0 ? treeView.Nodes[0].transform.parent : null;
            if (nodes != null)
                foreach (Transform branch in nodes)
                    if (branch.name.StartsWith("Branch") && branch.gameObject.activeInHierarchy)
                    {
                        var text = branch.GetComponent<Text>();
                        var r = (RectTransform)branch;
                        // Corner 0 is bottom-left and corner 2 is top-right; mapping both into the
                        // board gives an upright box even for a rotated label.
                        var c = new Vector3[4];   // las esquinas en el mundo: la etiqueta puede ir girada
                        r.GetWorldCorners(c);
                        Vector2 p0 = board.InverseTransformPoint(c[0]), p1 = board.InverseTransformPoint(c[2]);
                        float cx = (p0.x + p1.x) * 0.5f, cy = (p0.y + p1.y) * 0.5f;
                        // The width is capped at the text's preferred width, so a wide label rect
                        // with short text blocks only the letters. Without a Text it falls back to
                        // 100. The height is a fixed 40.
                        float tw = text != null ? Mathf.Min(text.preferredWidth, Mathf.Abs(p1.x - p0.x)) : 100f;
                        estorbos.Add(new Rect(cx - tw * 0.5f - 8f, cy - 20f, tw + 16f, 40f));
                    }
            // La franja baja del centro.
            estorbos.Add(new Rect(-420f, area.yMin + 24f, 840f, 80f));

            // Los cuatro lados del nodo, cada uno en tres desplazamientos.
            var cand = new Rect[12];
            // Candidate order is right, left, below, above, first centred and then shifted by +65%
            // and -65% of the card size. For a 400 by 80 card the right-hand shifts are plus and
            // minus 52.
            float[] f = { 0f, 0.65f, -0.65f };
            for (int i = 0; i < 3; i++)
            {
                float dx = f[i] * card.x, dy = f[i] * card.y;
                cand[i * 4]     = new Rect(here.xMax + 14, here.center.y - card.y * 0.5f + dy, card.x, card.y);
                cand[i * 4 + 1] = new Rect(here.xMin - 14 - card.x, here.center.y - card.y * 0.5f + dy, card.x, card.y);
                cand[i * 4 + 2] = new Rect(here.center.x - card.x * 0.5f + dx, here.yMin - 14 - card.y, card.x, card.y);
                cand[i * 4 + 3] = new Rect(here.center.x - card.x * 0.5f + dx, here.yMax + 14, card.x, card.y);
            }

            var best = cand[0];
            float bestScore = float.MaxValue;
            for (int i = 0; i < cand.Length; i++)
            {
                var r = cand[i];

                // Se mete dentro del tablero, con 10 de margen.
                float by = 0f, bx = 0f;
                // If the card is wider than the board minus margins, the max-side check runs last
                // and wins, so the card is pushed against the right or top edge.
                if (r.xMin < area.xMin + 10) bx = area.xMin + 10 - r.xMin;
                if (r.xMax > area.xMax - 10) bx = area.xMax - 10 - r.xMax;
                if (r.yMin < area.yMin + 10) by = area.yMin + 10 - r.yMin;
                if (r.yMax > area.yMax - 10) by = area.yMax - 10 - r.yMax;
                r.x += bx; r.y += by;

                // Cuanto más se haya movido y más tape, peor; tapar el propio nodo, casi nunca.
                float s = Mathf.Abs(bx) + Mathf.Abs(by);
                // This penalty outweighs any realistic overlap cost, so the card covers its own
                // node only if all twelve candidates do.
                if (r.Overlaps(here)) s += 1000000f;

                for (int j = 0; j < estorbos.Count; j++)
                    if (r.Overlaps(estorbos[j])) s += Overlap(r, estorbos[j]) + 100f;

                // The strict comparison keeps the earlier candidate on ties, so the centred
                // right-hand spot is preferred.
                if (s < bestScore) { bestScore = s; best = r; }
            }

            // With centre anchors and pivot, anchoredPosition is measured from the board's centre,
            // hence the subtraction of area.center.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = best.center - area.center;
        }

        private static float Overlap(Rect a, Rect b)
        {
            float w = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float h = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            // Rectangles that only touch or are apart give 0 rather than a negative area.
            return (w > 0f && h > 0f) ? w * h : 0f;
        }

        // Quita o devuelve las teclas WASD en la navegación del menú, anulando solo esos
        // enlaces de la acción de movimiento; las flechas y el mando siguen navegando.
        private static void SetWasdNavigation(bool on)
        {
            var es = EventSystem.current;
            var inputModule = es != null ? es.GetComponent<InputSystemUIInputModule>() : null;
            var move = inputModule != null && inputModule.move != null ? inputModule.move.action : null;
            if (move == null) return;
            for (int i = 0; i < move.bindings.Count; i++)
            {
                // bindings[i].path stays the original path while an override is active, so this
                // lookup still finds the WASD entries after they were emptied.
                string path = move.bindings[i].path;
                if (path != "<Keyboard>/w" && path != "<Keyboard>/a"
                    && path != "<Keyboard>/s" && path != "<Keyboard>/d") continue;
                if (on) move.RemoveBindingOverride(i);
                else move.ApplyBindingOverride(i, "");
            }
        }

        private void Show(RectTransform panel, Selectable select)
        {
            TreeOpen = panel == treePanel;
            SetWasdNavigation(panel != treePanel);   // en el árbol WASD no navega
            PlaceInfo(panel == treePanel);
            if (hintColumn != null)
            {
                hintColumn.SetKey(panel == treePanel ? "hint.tree" : "hint.shop");
                hintColumn.gameObject.SetActive(panel != treePanel);   // en el árbol no se muestra
            }
            mainPanel.gameObject.SetActive(panel == mainPanel);
            treePanel.gameObject.SetActive(panel == treePanel);
            diagram.Root.gameObject.SetActive(panel == mainPanel);
            // La selección inicial no suena.
            MenuRow.QuietUntil = Time.unscaledTime + 0.1f;
            // Kept so Update can restore focus if a mouse click clears the selection.
            lastSelected = select.gameObject;
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(select.gameObject);
        }

        private void Back()
        {
            Sfx.Play(SfxId.MenuBack);
            Close();
        }

        private void Update()
        {
            // Mientras el HUD bloquea la entrada, nadie debe leer las teclas.
            if (GameHud.Blocking) return;
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            // Tab (o Select en el mando) abre y cierra la tienda; B (o el botón norte) va al árbol.
            bool start = (kb != null && kb.tabKey.wasPressedThisFrame)
                       || (pad != null && pad.selectButton.wasPressedThisFrame);
            // The north button serves both as the tree shortcut and as the key that closes from
            // the tree.
            bool padClose = pad != null && pad.buttonNorth.wasPressedThisFrame;
            // Sin árbol en este modo de juego, el acceso directo no hace nada.
            bool tree = GameModes.TreeAllowed
                        && ((kb != null && kb.bKey.wasPressedThisFrame) || padClose);
            bool close = (kb != null && kb.escapeKey.wasPressedThisFrame)
                       || (pad != null && pad.buttonEast.wasPressedThisFrame);

            // Sin árbol, el acceso directo avisa de que está bloqueado.
            if (!IsOpen && !GameModes.TreeAllowed && !GameHud.Paused && !PauseMenu.IsOpen
                && !AscendMenu.IsOpen
                && Time.frameCount != AscendMenu.ClosedFrame
                && Time.frameCount != PauseMenu.ClosedFrame
                && ((kb != null && kb.bKey.wasPressedThisFrame) || padClose))
            { GameHud.Instance?.NotifyText(Loc.T("hud.tree.locked")); }

            if (!IsOpen)
            {
                // No se abre sobre otra capa, ni en el mismo cuadro en que otra se cerró.
                if ((start || tree) && !TreeTutorial.CardVisible
                    && !GameHud.Paused && !PauseMenu.IsOpen && !AscendMenu.IsOpen
                    && Time.frameCount != PauseMenu.ClosedFrame
                    && Time.frameCount != AscendMenu.ClosedFrame
                    && BaseController.Instance != null && GameState.Instance != null)
                    Open(tree);
                return;
            }

            // Read before acting. Each branch returns, so one press never switches page and then
            // closes in the same frame.
            bool treeOpen = treePanel.gameObject.activeSelf;
            // Inside the tree, Tab goes back to the main page. Only on the main page does it close
            // the shop.
            if (start)                              // las dos teclas alternan páginas
            {
                if (treeOpen) { Sfx.Play(SfxId.MenuConfirm); ShowMain(); }
                else          { Sfx.Play(SfxId.MenuBack); Close(); }
                return;
            }
            if (tree)
            {
                // The tree key closes the shop from the tree page.
                if (treeOpen) { Sfx.Play(SfxId.MenuBack); Close(); }
                else          { Sfx.Play(SfxId.MenuConfirm); ShowTree(); }
                return;
            }
            if (close) { Back(); return; }

            // Siempre con selección, y se vuelve a ella sola después de un clic del ratón.
            var es = EventSystem.current;
            if (es != null)
            {
                // Only a still-active object is reselected, so a row on a hidden page never gets
                // focus back.
                if (es.currentSelectedGameObject == null && lastSelected != null
                    && lastSelected.activeInHierarchy)
                    es.SetSelectedGameObject(lastSelected);
                else if (es.currentSelectedGameObject != null)
                    lastSelected = es.currentSelectedGameObject;
            }

            // La página visible se redibuja antes que los textos.
            if (treePanel.gameObject.activeSelf)
            {
                treeView.AvoidBottomLeft = new Vector2(hintColumn.Width + 20, hintColumn.Height + 20);
                // Unscaled delta for the same reason: with the game paused, Time.deltaTime is 0
                // and the tree would never animate.
                treeView.Tick(Time.unscaledDeltaTime,
                    lastSelected != null ? lastSelected.GetComponent<TreeNodeView>() : null);
                treeView.Refresh();
            }
            else diagram.Refresh(B);
            coinsLabel.text = Loc.T("shop.coins") + ": " + G.Coins;

            // El aviso pasajero vive en SU tarjeta, aparte de la de descripción.
            bool live = Time.unscaledTime < messageUntil && message.Length > 0;
            msgLabel.text = live ? message : "";
            UiKit.FitCard(msgCard, msgLabel, 1500f, 300f);

            infoLabel.text = Describe();
            infoLabel.color = UiTheme.Ice;
            UiKit.FitCard(infoCard, infoLabel, infoMaxWidth, 300f);

            // En el tablero la tarjeta va AL LADO DEL NODO, no apartada en su rincón.
            if (treePanel.gameObject.activeSelf && infoCard.gameObject.activeSelf)
            {
                var node = lastSelected != null ? lastSelected.GetComponent<TreeNodeView>() : null;
                if (node != null) PlaceInfoAtNode(node);
            }
        }

        // El nombre de un elemento en cyan, para que el ojo lo localice y el resto del
        // texto se lea aparte.
        public static string Hl(string name)
        {
            return "<color=#33E0FF>" + name + "</color>";
        }

        // Descripción del hexágono, o de la mejora bajo el cursor.
        private string Describe()
        {
            if (treePanel.gameObject.activeSelf)
            {
                var view = lastSelected != null ? lastSelected.GetComponent<TreeNodeView>() : null;
                if (view == null) return "";
                var n = view.Node;
                int st = UpgradeTree.State(n, G.Has);
                // Precedence: a missing prerequisite first, then the exclusion, then a warning
                // that buying this rules out its counterpart.
                string hint = st == UpgradeStatus.Blocked ? "\n" + Loc.T("shop.needs") + " " + NeedText(n)
                            : st == UpgradeStatus.Excluded ? "\n" + Loc.T("shop.excluded") + ": "
                              + Loc.T(UpgradeTree.Find(n.Excludes).NameKey)
                            : n.Excludes != null && st == UpgradeStatus.Available
                              ? "\n" + Loc.T("shop.fork") + " " + Loc.T(UpgradeTree.Find(n.Excludes).NameKey)
                            : "";
                return Hl(Loc.T(n.NameKey)) + "\n" + Loc.T(n.DescKey) + hint;
            }

            var module = B.ModuleAt(B.SelectedSlot);
            if (module == null)
                return Loc.T("shop.empty") + " - " + Loc.T("shop.slot") + " " + (B.SelectedSlot + 1);
            return ModuleInfo.Text(module);
        }
    }
}
