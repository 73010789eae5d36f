/*
 * TreeMap.cs - nos da arvore de upgrades, arrasto do mapa e marcas de borda.
 */
using System;
using Perimetro.Audio;
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Builds each upgrade-tree node as a selectable square tile. The tile is a frame image with an
    /// inset fill and a best-fit cost text, plus a name label that can sit on any of four sides.
    /// Every frame, Update re-reads the status from GameState, the focus from EventSystem and the
    /// current wave, and repaints only when one of those changed. MeasureLabel, TextRect,
    /// TextRectIn, BoundsIn and LabelLines report label and tile geometry in a given space. Submit
    /// or a left click passes Node to OnBuy. In the same file, TreeDragPan forwards pointer drag
    /// deltas and EdgeMark forwards left clicks to their callbacks.
    /// </summary>
    public class TreeNodeView : Selectable, ISubmitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Update dereferences Node every frame, so it must be set before the first frame; Create
        /// sets it.
        /// </summary>
        public UpgradeNode Node;
        /// <summary>
        /// Called with Node on submit or a left click; when null, buying does nothing.
        /// </summary>
        public Action<UpgradeNode> OnBuy;

        /// <summary>
        /// frame is the tile's own Image and also its targetGraphic. fill is inset inside it, so
        /// the frame shows as a border. Update does nothing while frame is null, so views not built
        /// through Create stay inert.
        /// </summary>
        Image frame, fill;
        Text cost;
        Text label;
        /// <summary>
        /// Last painted status, focus and wave. lastState starts at -1 so the first Update paints,
        /// unless a status happens to be -1.
        /// </summary>
        int lastState = -1;
        bool lastSel;
        int lastWave;
        /// <summary>
        /// TextRect uses Half as the tile half-size, so it assumes a 76-unit tile whatever size is
        /// passed to Create.
        /// </summary>
        const float Half = 38f;                // metade do bloco (76x76)
        const float SideGap = 14f;             // folga entre o bloco e o texto
        const float VertGap = 8f;              // folga entre o bloco e o texto quando fica em cima/baixo
        const float WideH = 260f;              // largura do texto ao lado do bloco
        const float WideV = 300f;              // largura do texto em cima/baixo
        /// <summary>
        /// Filled by MeasureLabel: index 0 uses width WideH for left/right labels, index 1 uses
        /// width WideV for above/below labels.
        /// </summary>
        readonly float[] tw = new float[2];    // largura medida por modo: [0]=ao lado, [1]=em cima/baixo
        readonly float[] th = new float[2];    // altura medida por modo

        public int LabelSide { get; private set; } = 1;        // 1 direita, -1 esquerda, 2 cima, 0 baixo
        public RectTransform Rect => (RectTransform)transform;

        /// <summary>
        /// Steps run in a fixed order. The label text is set before MeasureLabel so the
        /// measurements use the localized name. MeasureLabel overwrites the label's sizeDelta, and
        /// SetLabelSide then restores the final size and placement.
        /// </summary>
        public static TreeNodeView Create(Transform parent, UpgradeNode node, Vector2 position, float size, int labelSide)
        {
            var go = UiKit.Rect("Node_" + node.Id, parent);
            // Anchored and pivoted at the parent's centre, so position is an offset from the
            // parent's centre.
            UiKit.Place(go, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, new Vector2(size, size));
            var view = go.gameObject.AddComponent<TreeNodeView>();
            view.Node = node;
            view.frame = go.gameObject.AddComponent<Image>();
            view.fill = UiKit.Block(go, "Fill", UiTheme.Navy);
            var fr = view.fill.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            // A 4-unit inset leaves a 4-unit frame border; Update changes it to 8 while focused.
            fr.offsetMin = new Vector2(4f, 4f);
            fr.offsetMax = new Vector2(-4f, -4f);
            // The fill ignores raycasts so that pointer events reach the frame image beneath it.
            view.fill.raycastTarget = false;
            view.cost = UiKit.Label(go, "Cost", "", 28, TextAnchor.MiddleCenter, UiTheme.Ice);
            var cr = view.cost.rectTransform;
            cr.anchorMin = Vector2.zero; cr.anchorMax = Vector2.one;
            cr.offsetMin = new Vector2(6, 0); cr.offsetMax = new Vector2(-6, 0);
            // Best fit shrinks long cost strings from size 28 down to 10 so they fit inside the
            // tile, with 6 units of padding on each side.
            view.cost.resizeTextForBestFit = true;
            view.cost.resizeTextMinSize = 10;
            view.cost.resizeTextMaxSize = 28;
            view.cost.horizontalOverflow = HorizontalWrapMode.Wrap;
            view.cost.verticalOverflow = VerticalWrapMode.Truncate;
            // texto com o nome do no, ao lado do bloco
            view.label = UiKit.Label(go, "Name", "", 28, TextAnchor.MiddleLeft, UiTheme.Ice);
            view.label.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets wrapped names grow past the 76-unit box height, which is why
            // MeasureLabel records heights.
            view.label.verticalOverflow = VerticalWrapMode.Overflow;
            view.label.text = Loc.T(node.NameKey);
            view.MeasureLabel();
            view.SetLabelSide(labelSide);

            // No built-in colour transition, because Update paints every state itself. Navigation
            // is automatic, so arrow keys and gamepad move between nearby nodes.
            view.transition = Transition.None;
            view.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            view.targetGraphic = view.frame;
            return view;
        }

        // Mede o texto nas duas larguras: ao lado e em cima/baixo.
        void MeasureLabel()
        {
            // For each mode the label is set to that width and its preferred size is read. The
            // width is capped at the mode width; the height is not. Example: a name wanting 400
            // wide gives tw[0] = 260 and tw[1] = 300, and th grows with the wrapped lines.
            var rt = label.rectTransform;
            for (int i = 0; i < 2; i++)
            {
                float w = i == 0 ? WideH : WideV;
                rt.sizeDelta = new Vector2(w, 76f);
                tw[i] = Mathf.Min(label.preferredWidth, w);
                th[i] = label.preferredHeight;
            }
        }

        // Texto posicionado pelo LADO pedido. Quatro lados: direita, esquerda, em cima, embaixo.
        public void SetLabelSide(int side)
        {
            // Each case anchors the label to one tile edge and puts the pivot on the label's
            // opposite edge, so the text grows away from the tile, separated by SideGap or
            // VertGap.
            LabelSide = side;
            var rt = label.rectTransform;
            switch (side)
            {
                case 2:     // em cima
                    label.alignment = TextAnchor.LowerCenter;
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 0);
                    rt.anchoredPosition = new Vector2(0, VertGap);
                    rt.sizeDelta = new Vector2(WideV, 76f);
                    break;
                case 0:     // embaixo
                    label.alignment = TextAnchor.UpperCenter;
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f); rt.pivot = new Vector2(0.5f, 1);
                    rt.anchoredPosition = new Vector2(0, -VertGap);
                    rt.sizeDelta = new Vector2(WideV, 76f);
                    break;
                case -1:
                    label.alignment = TextAnchor.MiddleRight;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f); rt.pivot = new Vector2(1, 0.5f);
                    rt.anchoredPosition = new Vector2(-SideGap, 0);
                    rt.sizeDelta = new Vector2(WideH, 76f);
                    break;
                default:
                    label.alignment = TextAnchor.MiddleLeft;
                    rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f); rt.pivot = new Vector2(0, 0.5f);
                    rt.anchoredPosition = new Vector2(SideGap, 0);
                    rt.sizeDelta = new Vector2(WideH, 76f);
                    break;
            }
        }

        // Caixa do texto para um lado e uma posicao do bloco, a partir das medidas guardadas.
        public Rect TextRect(int side, Vector2 pos)
        {
            // Works from the cached measurements without moving the label, so a side can be tried
            // at any centre position pos in the parent's space. Each dimension gets 4 units of
            // padding. Example: side 1, pos (100,50), tw[0]=180, th[0]=30 gives w=184, h=34 and
            // Rect(152, 33, 184, 34).
            int i = side == 0 || side == 2 ? 1 : 0;
            float w = tw[i] + 4f, h = th[i] + 4f;
            switch (side)
            {
                case 1:  return new Rect(pos.x + Half + SideGap, pos.y - h * 0.5f, w, h);
                case -1: return new Rect(pos.x - Half - SideGap - w, pos.y - h * 0.5f, w, h);
                case 2:  return new Rect(pos.x - w * 0.5f, pos.y + Half + VertGap, w, h);
                default: return new Rect(pos.x - w * 0.5f, pos.y - Half - VertGap - h, w, h);
            }
        }

        // Caixa do texto no espaco dado, alinhada conforme o alinhamento do rotulo e limitada pela transform.
        public Rect TextRectIn(RectTransform space)
        {
            // Takes the label rect in space and shrinks it to the text's preferred size, capped at
            // the box. It then places that size inside the box following the label's alignment:
            // left and vertically centred unless the alignment says otherwise.
            var box = RectIn(space, label.rectTransform);
            float w = Mathf.Min(label.preferredWidth, box.width), h = Mathf.Min(label.preferredHeight, box.height);
            float x = box.xMin, y = box.center.y - h * 0.5f;
            switch (label.alignment)
            {
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: x = box.xMax - w; break;
                case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: x = box.center.x - w * 0.5f; break;
            }
            switch (label.alignment)
            {
                case TextAnchor.UpperLeft: case TextAnchor.UpperCenter: case TextAnchor.UpperRight: y = box.yMax - h; break;
                case TextAnchor.LowerLeft: case TextAnchor.LowerCenter: case TextAnchor.LowerRight: y = box.yMin; break;
            }
            return new Rect(x, y, w, h);
        }

        // Em quantas linhas o texto quebrou e quantas palavras tem.
        public void LabelLines(out int lines, out int words)
        {
            // The line count comes from the label's cached text generator. The word count splits
            // on spaces only, ignoring empty runs.
            lines = label.cachedTextGenerator.lineCount;
            words = label.text.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        // Caixa do bloco mais a do texto dele no espaco da arvore.
        public Rect BoundsIn(RectTransform space)
        {
            // The tile box is widened by the label's visible text box, computed the same way as in
            // TextRectIn. With no label text, the result is only the tile box.
            var box = RectIn(space, (RectTransform)transform);
            if (label != null && !string.IsNullOrEmpty(label.text))
            {
                var tb = RectIn(space, label.rectTransform);
                float w = Mathf.Min(label.preferredWidth, tb.width), h = Mathf.Min(label.preferredHeight, tb.height);
                float x = tb.xMin, y = tb.center.y - h * 0.5f;
                switch (label.alignment)
                {
                    case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: x = tb.xMax - w;                break;
                    case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: x = tb.center.x - w * 0.5f; break;
                }
                switch (label.alignment)
                {
                    case TextAnchor.UpperLeft: case TextAnchor.UpperCenter: case TextAnchor.UpperRight: y = tb.yMax - h; break;
                    case TextAnchor.LowerLeft: case TextAnchor.LowerCenter: case TextAnchor.LowerRight: y = tb.yMin;    break;
                }
                var tr = new Rect(x, y, w, h);
                box = UnityEngine.Rect.MinMaxRect(Mathf.Min(box.xMin, tr.xMin), Mathf.Min(box.yMin, tr.yMin), Mathf.Max(box.xMax, tr.xMax), Mathf.Max(box.yMax, tr.yMax));
            }
            return box;
        }

        // Caixa de uma RectTransform expressa no espaco local de outra.
        static Rect RectIn(RectTransform space, RectTransform rt)
        {
            // GetWorldCorners returns bottom-left at index 0 and top-right at index 2. Min/max are
            // re-taken after conversion in case a rotation or flip in space swaps them.
            var c = new Vector3[4];
            rt.GetWorldCorners(c);                                // world, entao serve para transforms aninhadas
            var min = space.InverseTransformPoint(c[0]);
            var max = space.InverseTransformPoint(c[2]);
            return UnityEngine.Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        bool IsSelected => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        /// <summary>
        /// With no GameState instance, every node reads as Blocked.
        /// </summary>
        int State => GameState.Instance != null ? GameState.Instance.Status(Node) : UpgradeStatus.Blocked;

        void Update()
        {
            if (frame == null) return;
            int s = State;
            bool sel = IsSelected;
            // The label is checked before the change test so that a language switch updates the
            // name even when status, focus and wave stay the same.
            string nm = Loc.T(Node.NameKey);             // troca de idioma: rotulo segue a tabela atual
            if (label.text != nm) label.text = nm;
            // Colours and cost text are only rebuilt when status, focus or wave change.
            int wave = GameState.Instance != null ? GameState.Instance.Wave : 1;
            // Skip the repaint unless status, focus or wave changed since the last paint.
            if (s == lastState && sel == lastSel && wave == lastWave) return;
            lastState = s; lastSel = sel; lastWave = wave;

            var cyan = UiTheme.Cyan;
            var orange = UiTheme.Orange;
            var ice = UiTheme.Ice;
            var dim = new Color(0.24f, 0.36f, 0.46f, 1f);
            var navy = UiTheme.Navy;

            // Each status sets frame, fill, cost text and label colours. Every status other than
            // Owned, Blocked, Excluded and NoCoins falls through to the orange default.
            switch (s)
            {
                case UpgradeStatus.Owned:     // comprado
                    frame.color = cyan;
                    fill.color = new Color(0.04f, 0.3f, 0.38f, 1f);
                    cost.text = "OK";
                    cost.color = cyan;
                    label.color = cyan;
                    break;
                case UpgradeStatus.Blocked:     // apagado
                    frame.color = dim;
                    fill.color = navy;
                    // The cost depends on the wave, which is why a wave change triggers a repaint;
                    // the value is formatted through BigNumber.
                    cost.text = new BigNumber(Node.CostAt(GameState.Instance != null ? GameState.Instance.Wave : 1)).ToString();
                    cost.color = dim;
                    label.color = dim;
                    break;
                case UpgradeStatus.Excluded:     // marcado com X
                    frame.color = new Color(0.30f, 0.16f, 0.16f, 1f);
                    fill.color = navy;
                    cost.text = "X";
                    cost.color = new Color(0.45f, 0.22f, 0.22f, 1f);
                    label.color = new Color(0.45f, 0.30f, 0.30f, 1f);
                    break;
                case UpgradeStatus.NoCoins:     // custo em vermelho
                    frame.color = ice;
                    fill.color = navy;
                    cost.text = new BigNumber(Node.CostAt(GameState.Instance != null ? GameState.Instance.Wave : 1)).ToString();
                    cost.color = new Color(1f, 0.36f, 0.36f, 1f);
                    label.color = ice;
                    break;
                default:
                    frame.color = orange;
                    fill.color = navy;
                    cost.text = new BigNumber(Node.CostAt(GameState.Instance != null ? GameState.Instance.Wave : 1)).ToString();
                    cost.color = orange;
                    label.color = ice;
                    break;
            }

            // Focus overrides the status colours for the frame, fill and label, but the cost text
            // keeps its status colour.
            if (sel)        // focado
            {
                frame.color = orange;
                fill.color = s == UpgradeStatus.Owned ? new Color(0.06f, 0.42f, 0.52f, 1f) : new Color(0.20f, 0.12f, 0.02f, 1f);
                // Selecionado = fill com inset de 8px.
                fill.rectTransform.offsetMin = new Vector2(8f, 8f);
                fill.rectTransform.offsetMax = new Vector2(-8f, -8f);
                label.color = orange;
            }
            else
            {
                // desselecionado volta pro inset de 4px: offsetMin/offsetMax sao estado
                fill.rectTransform.offsetMin = new Vector2(4f, 4f);
                fill.rectTransform.offsetMax = new Vector2(-4f, -4f);
            }
        }

        // hover do mouse seleciona o no
        public override void OnPointerEnter(PointerEventData eventData) { base.OnPointerEnter(eventData); Select(); }
        /// <summary>
        /// The move sound plays only once Time.unscaledTime reaches MenuRow.QuietUntil, so
        /// selections made before then are silent.
        /// </summary>
        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (Time.unscaledTime >= MenuRow.QuietUntil) Sfx.Play(SfxId.MenuMove, 1f, 1f);
        }
        /// <summary>
        /// Submit from keyboard or gamepad buys, just like a left click.
        /// </summary>
        public void OnSubmit(BaseEventData eventData) => OnBuy?.Invoke(Node);
        /// <summary>
        /// Only the left mouse button triggers a buy.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) OnBuy?.Invoke(Node); }
    }

    // Arrasto do mouse sobre o mapa da arvore.
    public class TreeDragPan : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// Receives the pointer's screen-space delta for each drag event.
        /// </summary>
        public Action<Vector2> OnDelta;
        public void OnBeginDrag(PointerEventData e) { }
        public void OnDrag(PointerEventData e) => OnDelta?.Invoke(e.delta);
    }

    // Marca clicavel na borda da tela
    public class EdgeMark : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Invoked only for left-button clicks on this object.
        /// </summary>
        public Action OnClick;
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) OnClick?.Invoke(); }
    }
}
