// Caixa de diálogo centrada para avisos relevantes, em vez de uma linha
// discreta que passaria despercebida no topo da tela.
using Perimetro.Core;
using Perimetro.Gameplay;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Holds one centred popup on its own canvas. The constructor builds every child once and
    /// leaves the canvas inactive. Each Show call rewrites the texts and recomputes the whole
    /// layout from scratch, then activates the canvas. Hide and Destroy only act on the root
    /// object.
    /// </summary>
    public sealed class PopupWindow
    {
        /// <summary>
        /// Assigned to the canvas's sortingOrder in the constructor, so this popup draws above
        /// canvases with a lower order.
        /// </summary>
        public const int SortingOrder = 300;
        private const float MaxWidth = 900f;
        private const float MinWidth = 560f;
        private const float SideMargin = 100f;
        /// <summary>
        /// Smallest icon edge. Show raises it to the largest IconSpec.Size it receives, so all
        /// visible icons share one size.
        /// </summary>
        private const float IconSize = 130f;
        /// <summary>
        /// Floor for the title row height when the wrapped title is short.
        /// </summary>
        private const float TitleMinH = 76f;
        private const float Divider = 0f;

        /// <summary>
        /// Owns the whole hierarchy. Visible reads its activeSelf, and Hide and Destroy act only on
        /// it.
        /// </summary>
        private readonly GameObject root;
        /// <summary>
        /// The root's RectTransform. After the CanvasScaler runs, its rect gives the viewport size
        /// in reference units that Show lays out against.
        /// </summary>
        private readonly RectTransform stack;
        private readonly Image window;
        /// <summary>
        /// Fixed pool of icon components, reused across Show calls and switched on or off by index.
        /// </summary>
        private readonly UiPolygon[] icons = new UiPolygon[MaxIcons];
        private readonly Image divider1;
        private readonly Image divider2;
        private readonly Text title;
        private readonly Text body;
        private readonly Text values;
        private readonly HintBar footer;

        // Modelo de duas colunas. Ícones, coluna da direita e cards são
        // filhos opcionais — sem eles o popup continua o aviso simples.
        private const int MaxIcons = 3;
        /// <summary>
        /// Extra horizontal space between neighbouring icons. The centre-to-centre step is iconSize
        /// + IconGap.
        /// </summary>
        private const float IconGap = 40f;
        private const int MaxCards = 3;
        private const float WideMaxWidth = 1720f;
        /// <summary>
        /// Horizontal space between the two column panels. colW subtracts it before halving.
        /// </summary>
        private const float ColumnGap = 70f;
        private readonly Text right;
        private readonly Text cardsHeader;
        /// <summary>
        /// Container for everything between title and footer. Show scales it as one unit when the
        /// content does not fit.
        /// </summary>
        private readonly RectTransform mid;
        /// <summary>
        /// Gap between the viewport and the window edges. Show also adds it below the cards header
        /// as spacing.
        /// </summary>
        private const float WindowMargin = 14f;
        /// <summary>
        /// Upper clamp for the single-column width, itself capped by the available midW.
        /// </summary>
        private const float NarrowMax = 1000f;
        /// <summary>
        /// Panels live under the window, not under mid, so Show multiplies their sizes by mid's
        /// scale itself. The second pair is only active in two-column mode.
        /// </summary>
        private readonly HudFrame panelFill;
        private readonly HudFrame panelLine;
        private readonly HudFrame panelFill2;
        private readonly HudFrame panelLine2;
        /// <summary>
        /// Padding inside each column panel. Each column's text width loses 2 × PanelPad.
        /// </summary>
        private const float PanelPad = 40f;
        /// <summary>
        /// Height reserved above the columns for the column headings and their lines.
        /// </summary>
        private const float HeaderH = 66f;
        private readonly Text headL;
        private readonly Text headR;
        private readonly Image headLineL;
        private readonly Image headLineR;
        private readonly HudChevrons chevL;
        private readonly HudChevrons chevR;
        private readonly HudRuler titleRuler;
        private readonly Text[] cardTitles = new Text[MaxCards];
        private readonly Text[] cardDescs = new Text[MaxCards];

        public bool Visible => root != null && root.activeSelf;

        /// <summary>
        /// Builds the full hierarchy once. Camera.main is read here only, so the canvas keeps the
        /// camera that was main at construction. The scaler uses a 1920×1080 reference and blends
        /// width and height matching equally (0.5).
        /// </summary>
        public PopupWindow(string name)
        {
            root = new GameObject(name, typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 5f;
            canvas.sortingOrder = SortingOrder;
            root.AddComponent<GraphicRaycaster>();
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            stack = (RectTransform)root.transform;

            // The window card is the parent of every visible element. mid is created under it
            // further down.
            window = UiKit.Card(stack, "Window");

            var windowRt = window.rectTransform;

            // Panels, ruler and chevrons are created before the labels. Unity UI draws earlier
            // siblings first, so the panels sit behind the text.
            panelFill = UiKit.Gfx<HudFrame>(windowRt, "PanelFill");
            panelFill.Set(true, 0f, 22f, new Color(0.04f, 0.16f, 0.26f, 0.45f));
            panelLine = UiKit.Gfx<HudFrame>(windowRt, "PanelLine");
            panelLine.Set(false, 2f, 22f, UiTheme.CyanSoft);
            panelFill2 = UiKit.Gfx<HudFrame>(windowRt, "PanelFill2");
            panelFill2.Set(true, 0f, 22f, new Color(0.04f, 0.16f, 0.26f, 0.45f));
            panelLine2 = UiKit.Gfx<HudFrame>(windowRt, "PanelLine2");
            panelLine2.Set(false, 2f, 22f, UiTheme.CyanSoft);
            titleRuler = UiKit.Gfx<HudRuler>(windowRt, "TitleRuler");
            titleRuler.color = new Color(0.2f, 0.88f, 1f, 0.6f);
            chevL = UiKit.Gfx<HudChevrons>(windowRt, "ChevL");
            chevL.Mirror = true;
            chevL.color = UiTheme.Cyan;
            chevR = UiKit.Gfx<HudChevrons>(windowRt, "ChevR");
            chevR.color = UiTheme.Cyan;
            title = Wrapped(UiKit.Label(windowRt, "Title", "", 56, TextAnchor.MiddleCenter,
                Palette.Reward));
            // Both dividers are created hidden, and Show never activates them.
            divider1 = UiKit.Block(windowRt, "Divider1", Palette.Reward);
            divider1.raycastTarget = false;
            divider1.gameObject.SetActive(false);
            body = Wrapped(UiKit.Label(windowRt, "Body", "", 34, TextAnchor.UpperLeft,
                UiTheme.Ice));
            values = UiKit.Label(windowRt, "Values", "", 34, TextAnchor.UpperRight,
                UiTheme.Ice);
            right = Wrapped(UiKit.Label(windowRt, "Right", "", 34,
                TextAnchor.UpperLeft, UiTheme.Ice));
            cardsHeader = Wrapped(UiKit.Label(windowRt, "CardsHeader", "", 34,
                TextAnchor.UpperLeft, Palette.Shape));
            // One title/description label pair per card slot, up to MaxCards.
            for (int c = 0; c < MaxCards; c++)
            {
                cardTitles[c] = Wrapped(UiKit.Label(windowRt, "CardTitle" + c, "", 34,
                    TextAnchor.UpperLeft, Palette.Reward));
                cardDescs[c] = Wrapped(UiKit.Label(windowRt, "CardDesc" + c, "", 34,
                    TextAnchor.UpperLeft, Palette.Shape));
            }
            divider2 = UiKit.Block(windowRt, "Divider2", Palette.Reward);
            divider2.raycastTarget = false;
            divider2.gameObject.SetActive(false);
            // Footer markup is set on each Show call. It is right-aligned in its row.
            footer = HintBar.Create(windowRt, "Footer", null, 34, TextAnchor.MiddleRight,
                UiTheme.Cyan);
            footer.CapsLast = true;
            // Icons are created under the window, then moved under mid below.
            for (int i = 0; i < MaxIcons; i++)
            {
                var go = new GameObject("Icon" + i, typeof(RectTransform));
                go.transform.SetParent(windowRt, false);
                icons[i] = go.AddComponent<UiPolygon>();
                icons[i].Thickness = 10f;
            }
            // The body, values, right column, cards and icons are moved under mid so that scaling
            // mid shrinks them together. The title, footer, panels, chevrons and ruler stay under
            // the window at full scale.
            var midGo = new GameObject("Mid", typeof(RectTransform));
            midGo.transform.SetParent(windowRt, false);
            mid = (RectTransform)midGo.transform;
            body.rectTransform.SetParent(mid, false);
            values.rectTransform.SetParent(mid, false);
            right.rectTransform.SetParent(mid, false);
            cardsHeader.rectTransform.SetParent(mid, false);
            for (int c = 0; c < MaxCards; c++)
            {
                cardTitles[c].rectTransform.SetParent(mid, false);
                cardDescs[c].rectTransform.SetParent(mid, false);
            }
            for (int i = 0; i < MaxIcons; i++)
                icons[i].rectTransform.SetParent(mid, false);

            // The column headings are created directly under mid, so they scale with the columns.
            headL = UiKit.Label(mid, "HeadL", "", 34, TextAnchor.MiddleLeft, UiTheme.Cyan);
            headR = UiKit.Label(mid, "HeadR", "", 34, TextAnchor.MiddleLeft, UiTheme.Cyan);
            headLineL = UiKit.Block(mid, "HeadLineL", UiTheme.CyanSoft);
            headLineL.raycastTarget = false;
            headLineR = UiKit.Block(mid, "HeadLineR", UiTheme.CyanSoft);
            headLineR.raycastTarget = false;

            // Starts hidden. The first Show activates it.
            root.SetActive(false);
        }

        /// <summary>
        /// Wraps lines at the rect width but lets text extend downward, so WrappedHeight results
        /// match what is drawn without clipping.
        /// </summary>
        private static Text Wrapped(Text t)
        {
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        // Largura que o texto teria numa linha só (mede sem aplicar a quebra).
        private static float UnwrappedWidth(Text t)
        {
            var settings = t.GetGenerationSettings(Vector2.zero);
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            return t.cachedTextGeneratorForLayout.GetPreferredWidth(t.text, settings)
                / t.pixelsPerUnit;
        }

        // Coloca uma linha da janela com folga horizontal — texto com Wrap
        // ocupa exatamente a largura passada, sem essa folga encostava na borda.
        private static void Row(RectTransform rt, float y, float height, float inset)
        {
            UiKit.Place(rt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -y), new Vector2(-2f * inset, height));
        }

        // Altura que o texto ocupa quando quebrado na largura dada.
        private static float WrappedHeight(Text t, float width)
        {
            var settings = t.GetGenerationSettings(new Vector2(width, 0f));
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            return t.cachedTextGeneratorForLayout.GetPreferredHeight(t.text, settings)
                / t.pixelsPerUnit;
        }

        // Um ícone do popup: mesma forma de UiPolygon.Set,
        // com o componente reaproveitado entre exibições.
        public struct IconSpec
        {
            public int Sides;
            public Color Color;
            public PolyPart[] Parts;
            public float Extent;
            public float Size;
            public IconSpec(int sides, Color color)
            {
                Sides = sides;
                Color = color;
                Parts = null;
                Extent = 1f;
                Size = 0f;
            }

            public IconSpec(PolyPart[] parts, float extent, float size)
            {
                Sides = 0;
                Color = Color.white;
                Parts = parts;
                Extent = extent;
                Size = size;
            }
        }

        // Layout de duas colunas com cards — opcional, para que popups
        // longos não estourem a tela.
        public sealed class Columns
        {
            public string LeftTitle;     // título da coluna esquerda
            public string RightTitle;    // título da coluna direita
            public string Right = "";    // coluna da direita (corpo livre, acima dos cards)
            public string CardsHeader = "";
            public string[] CardTitles;
            public string[] CardDescs;
        }

        /// <summary>
        /// Fills every label first, then measures text to choose between single-column and
        /// two-column layouts. It computes heights, scales mid to fit between the title and footer,
        /// and finally positions panels, decorations, icons, columns, headings and cards. Measuring
        /// needs the text already assigned, so that order must hold.
        /// </summary>
        public void Show(string titleText, Color titleColor, string bodyText,
            string footerText, int iconSides = 0, string valuesText = null,
            IconSpec[] iconList = null, Columns cols = null)
        {
            // iconSides > 0 sem lista de ícones mostra um polígono daquela
            // quantidade de lados.
            if (iconList == null || iconList.Length == 0)
            {
                // The fallback icon always uses Palette.Danger.
                if (iconSides > 0)
                    iconList = new[] { new IconSpec(iconSides, Palette.Danger) };
            }

            // Extra specs are dropped. For example, 5 specs show only the first 3.
            int count = iconList == null ? 0 : Mathf.Min(iconList.Length, MaxIcons);
            title.text = titleText;
            title.color = titleColor;
            body.text = bodyText;
            bool hasValues = !string.IsNullOrEmpty(valuesText);
            values.text = hasValues ? valuesText : "";
            values.gameObject.SetActive(hasValues);
            footer.SetMarkup(footerText);
            // For example, specs with sizes 100 and 160 give 160 for every icon, including any
            // spec with size 0.
            float iconSize = IconSize;
            for (int i = 0; i < count; i++)
            {
                if (iconList[i].Size > iconSize) iconSize = iconList[i].Size;
            }
            for (int i = 0; i < MaxIcons; i++)
            {
                // Slots past count are deactivated, so icons from an earlier Show do not linger.
                icons[i].gameObject.SetActive(i < count);
                if (i < count)
                {
                    icons[i].rectTransform.sizeDelta = new Vector2(iconSize, iconSize);
                    if (iconList[i].Parts != null)
                        icons[i].SetParts(iconList[i].Parts, iconList[i].Extent, iconSize, 6f);
                    else
                        icons[i].Set(iconList[i].Sides, iconList[i].Color);
                }
            }

            // Coluna da direita e cards do layout de duas colunas.
            bool hasRight = cols != null && !string.IsNullOrEmpty(cols.Right);
            right.text = hasRight ? cols.Right : "";
            right.gameObject.SetActive(hasRight);
            // The card count is driven only by CardTitles. CardDescs never adds cards.
            int cardCount = cols == null || cols.CardTitles == null
                ? 0 : Mathf.Min(MaxCards, cols.CardTitles.Length);
            cardsHeader.text = cardCount > 0 ? (cols.CardsHeader ?? "") : "";
            cardsHeader.gameObject.SetActive(cardCount > 0);
            for (int i = 0; i < MaxCards; i++)
            {
                bool used = i < cardCount;
                cardTitles[i].gameObject.SetActive(used);
                cardDescs[i].gameObject.SetActive(used);
                if (used)
                {
                    cardTitles[i].text = cols.CardTitles[i];
                    cardDescs[i].text = cols.CardDescs != null && i < cols.CardDescs.Length
                        ? cols.CardDescs[i] : "";
                }
            }

            // Ativa o canvas antes de ler o rect — com ele desativado o rect
            // pode voltar ~0; abaixo do piso vale a resolução de referência.
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }
            // Forces the CanvasScaler and layout to run now, so stack.rect reflects the current
            // screen in this call.
            Canvas.ForceUpdateCanvases();
            float viewportW = stack.rect.width;
            if (viewportW < 400f) viewportW = 1920f;
            float viewportH = stack.rect.height;
            if (viewportH < 300f) viewportH = 1080f;

            float padL = 26f;
            float padR = 26f;
            float gap = 12f;
            float border = 2f;
            // At the 1920 reference width, windowW = 1920 − 28 = 1892, and midW below = 1892 − 26
            // − 26 − 4 = 1836.
            float windowW = viewportW - 2f * WindowMargin;
            float windowH = viewportH - 2f * WindowMargin;
            float midW = windowW - padL - padR - 2f * border;
            // With a right column, cards stack under the body in the left column. Without one, the
            // cards themselves become the right column. Either case makes the layout two-column.
            bool cardsBelowBody = hasRight && cardCount > 0;
            bool cardsOnRight = !hasRight && cardCount > 0;
            bool twoColumn = hasRight || cardsOnRight;

            float colW;
            if (twoColumn)
            {
                // Splits midW into two panels plus the gap. At midW 1836: (1836 − 70)/2 − 80 =
                // 803. Each panel is then 803 + 80 = 883 wide, and 2 × 883 + 70 = 1836 fills mid
                // exactly.
                colW = (midW - ColumnGap) * 0.5f - 2f * PanelPad;
            }
            else
            {
                // Single column: start from the body's one-line width plus a small margin.
                float want = UnwrappedWidth(body) + 24f;
                if (hasValues)
                {
                    // Os valores ficam ao lado do primeiro parágrafo.
                    string firstPara = bodyText.Split(new[] { "\n\n" },
                        System.StringSplitOptions.None)[0];
                    var settings = body.GetGenerationSettings(Vector2.zero);
                    settings.horizontalOverflow = HorizontalWrapMode.Overflow;
                    float firstW = body.cachedTextGeneratorForLayout
                        .GetPreferredWidth(firstPara, settings) / body.pixelsPerUnit;
                    want = Mathf.Max(want, firstW + UnwrappedWidth(values) + 80f);
                }
                // For example, with midW 1836, a 300-wide body becomes 560 and a 1400-wide body
                // becomes 1000 and wraps.
                colW = Mathf.Clamp(want, Mathf.Min(MinWidth, midW), Mathf.Min(NarrowMax, midW));
            }

            // Two-column text starts inside the left panel's padding. A single column is centred:
            // for colW 560 and midW 1836, leftX = 638.
            float leftX = twoColumn ? PanelPad : (midW - colW) * 0.5f;
            // Left panel width (colW + 2 × PanelPad) plus ColumnGap plus the right panel's
            // padding. For colW 803: 803 + 120 + 70 = 993.
            float rightX = colW + 3f * PanelPad + ColumnGap;
            float colTop = twoColumn ? HeaderH + PanelPad : 0f;
            // The title wraps at the full mid width and gets gap padding above and below, plus 8.
            float titleH = Mathf.Max(TitleMinH, WrappedHeight(title, midW) + gap * 2f + 8f);
            // Both arguments are constants, so the footer height is always 88.6.
            float footerH = Mathf.Max(56f, 64.6f + gap * 2f);
            float bodyH = WrappedHeight(body, colW);
            float iconsH = count > 0 ? iconSize + 16f : 0f;
            // The header height includes WindowMargin as spacing before the first card.
            float cardsHeaderH = cardCount > 0
                ? WrappedHeight(cardsHeader, colW) + WindowMargin : 0f;
            var cardTitleH = new float[MaxCards];
            var cardDescH = new float[MaxCards];
            float cardsH = cardsHeaderH;
            for (int i = 0; i < cardCount; i++)
            {
                cardTitleH[i] = WrappedHeight(cardTitles[i], colW);
                cardDescH[i] = WrappedHeight(cardDescs[i], colW);
                // Each card takes its title, its description and 6 units, plus 18 between cards
                // but not after the last. For example, two cards of 40 + 80 give header + 126 + 18
                // + 126.
                cardsH += cardTitleH[i] + cardDescH[i] + 6f + (i < cardCount - 1 ? 18f : 0f);
            }

            float contentH;
            if (twoColumn)
            {
                // Cards below the body are separated from it by 40 units, the same offset used
                // when placing them.
                float leftH = bodyH + (cardsBelowBody ? 40f + cardsH : 0f);
                float rightH = hasRight ? iconsH + WrappedHeight(right, colW) : cardsH;
                // The taller column sets the height, plus panel padding top and bottom and the
                // heading band.
                contentH = Mathf.Max(leftH, rightH) + 2f * PanelPad + HeaderH;
            }
            else
            {
                contentH = iconsH + bodyH;
            }

            // Tamanho e eixo explícitos: a janela ocupa a viewport menos a margem.
            UiKit.Place(window.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(windowW, windowH));
            // Reset in case the card's scale was changed elsewhere, since the sizes above assume
            // scale 1.
            window.rectTransform.localScale = Vector3.one;
            // The title sits at the top inside the border, and the footer ends at the bottom
            // border.
            Row(title.rectTransform, border, titleH, border + padL);
            Row(footer.rectTransform, windowH - border - footerH, footerH, border + padL);

            // O conteúdo entre título e rodapé encolhe por escala quando não
            // cabe, e fica centralizado no espaço que sobra.
            float midTop = border + titleH;
            // Vertical room between the title and the footer, less a gap on each side.
            float midRoom = windowH - border - footerH - midTop - 2f * gap;
            // Shrinks only, never enlarges. For example, a room of 800 and a content height of
            // 1000 give 0.8. The Max(1, …) guards against dividing by zero when the content is
            // empty.
            float sc = Mathf.Min(1f, midRoom / Mathf.Max(1f, contentH));
            // Any leftover room is split evenly. For example, a content height of 600 in a room of
            // 800 at scale 1 moves mid down by 100.
            float midY = midTop + gap + Mathf.Max(0f, (midRoom - contentH * sc) * 0.5f);
            UiKit.Place(mid, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, -midY),
                new Vector2(midW, contentH));
            // Child positions stay in mid's unscaled units. Only the rendered size shrinks.
            mid.localScale = new Vector3(sc, sc, 1f);

            if (twoColumn)
            {
                // Um painel por coluna, com a altura do conteúdo inteiro.
                float fillW = (colW + 2f * PanelPad) * sc;
                float fillH = contentH * sc;
                float fillX = midW * sc * 0.5f - fillW * 0.5f;
                UiKit.Place(panelFill.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(-fillX, -midY), new Vector2(fillW, fillH));
                UiKit.Place(panelLine.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(-fillX, -midY), new Vector2(fillW, fillH));
                UiKit.Place(panelFill2.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(fillX, -midY), new Vector2(fillW, fillH));
                UiKit.Place(panelLine2.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(fillX, -midY), new Vector2(fillW, fillH));
                panelFill2.gameObject.SetActive(true);
                panelLine2.gameObject.SetActive(true);
            }
            else
            {
                // Single panel: the column plus 40 units on each side, capped to the window width
                // less 28. It is raised 28 units above mid and is 56 units taller.
                float fillW = Mathf.Min(windowW - 28f, colW * sc + 2f * 40f);
                float fillH = contentH * sc + 2f * 28f;
                UiKit.Place(panelFill.rectTransform, new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -(midY - 28f)), new Vector2(fillW, fillH));
                UiKit.Place(panelLine.rectTransform, new Vector2(0.5f, 1f),
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -(midY - 28f)), new Vector2(fillW, fillH));
                panelFill2.gameObject.SetActive(false);
                panelLine2.gameObject.SetActive(false);
            }

            // Par de colchetes que abraça o título, centralizado no topo da janela.
            float tw = Mathf.Min(UnwrappedWidth(title), midW);
            float chevY = -(border + titleH * 0.5f);
            UiKit.Place(chevL.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(1f, 0.5f), new Vector2(-(tw * 0.5f + 28f), chevY),
                new Vector2(44f, 30f));
            UiKit.Place(chevR.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, 0.5f), new Vector2(tw * 0.5f + 28f, chevY),
                new Vector2(44f, 30f));

            // Régua logo abaixo do título: mais larga que o título, limitada
            // à largura do conteúdo.
            float rulerW = Mathf.Min(midW, Mathf.Max(420f, tw + 240f));
            UiKit.Place(titleRuler.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0f, -(border + titleH + 4f)),
                new Vector2(rulerW, 18f));

            // Ícones centralizados acima da única coluna.
            float iconsOffset = 0f;
            if (!twoColumn)
            {
                for (int i = 0; i < count; i++)
                {
                    // Icons are spread symmetrically around the column centre. With 3 icons of
                    // 130: offsets −170, 0 and +170.
                    float cx = leftX + colW * 0.5f + (i - (count - 1) * 0.5f) * (iconSize + IconGap);
                    UiKit.Place(icons[i].rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(0.5f, 1f), new Vector2(cx, -4f), new Vector2(iconSize, iconSize));
                }
                iconsOffset = iconsH;
            }

            // Values share the body's rectangle. Being right-aligned, they appear beside the first
            // paragraph's lines.
            Col(body.rectTransform, leftX, colTop + iconsOffset, colW, bodyH + 4f);
            if (hasValues)
                Col(values.rectTransform, leftX, colTop + iconsOffset, colW, bodyH + 4f);

            // With a right column, the icons go to the top of it and the right text starts below
            // them.
            if (hasRight)
            {
                for (int i = 0; i < count; i++)
                {
                    float cx = rightX + colW * 0.5f
                        + (i - (count - 1) * 0.5f) * (iconSize + IconGap);
                    UiKit.Place(icons[i].rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(0.5f, 1f), new Vector2(cx, -(4f + colTop)),
                        new Vector2(iconSize, iconSize));
                }
                // The right column's height fills what remains of contentH, at least 1, plus 4
                // units of slack.
                Col(right.rectTransform, rightX, colTop + iconsH, colW,
                    Mathf.Max(1f, contentH - iconsH - colTop - 40f) + 4f);
            }

            // Cabeçalhos de coluna + linhas finas abaixo deles.
            headL.gameObject.SetActive(twoColumn);
            headLineL.gameObject.SetActive(twoColumn);
            headR.gameObject.SetActive(twoColumn && hasRight);
            headLineR.gameObject.SetActive(twoColumn && hasRight);
            if (twoColumn)
            {
                // Fallback headings come from the localization keys popup.col.left and
                // popup.col.right.
                headL.text = cols != null && !string.IsNullOrEmpty(cols.LeftTitle)
                    ? cols.LeftTitle : Loc.T("popup.col.left");
                headR.text = cols != null && !string.IsNullOrEmpty(cols.RightTitle)
                    ? cols.RightTitle : Loc.T("popup.col.right");
                // Headings sit at y 40, with a 2-unit line at 90, inside the HeaderH + PanelPad
                // band that colTop (106) reserves.
                Col(headL.rectTransform, leftX, 40f, colW, 44f);
                Col(headLineL.rectTransform, leftX, 90f, colW, 2f);
                Col(headR.rectTransform, rightX, 40f, colW, 44f);
                Col(headLineR.rectTransform, rightX, 90f, colW, 2f);
            }

            if (cardCount > 0)
            {
                // Cards follow the layout chosen earlier: under the body on the left, or as the
                // right column from its top.
                float colX = cardsBelowBody ? leftX : rightX;
                float cardY = colTop + (cardsBelowBody ? bodyH + 40f : 0f);
                Col(cardsHeader.rectTransform, colX, cardY, colW, cardsHeaderH);
                cardY += cardsHeaderH;
                for (int i = 0; i < cardCount; i++)
                {
                    Col(cardTitles[i].rectTransform, colX, cardY, colW, cardTitleH[i] + 4f);
                    Col(cardDescs[i].rectTransform, colX, cardY + cardTitleH[i] + 2f,
                        colW, cardDescH[i] + 4f);
                    // Same step as in the cardsH total, so the placed cards match the measured
                    // height.
                    cardY += cardTitleH[i] + cardDescH[i] + 6f + 18f;
                }
            }
        }

        /// <summary>
        /// Places a rect by its top-left corner at x, y, measured from mid's top-left with y going
        /// downward.
        /// </summary>
        private static void Col(RectTransform rt, float x, float y, float width, float height)
        {
            UiKit.Place(rt, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(x, -y), new Vector2(width, height));
        }

        /// <summary>
        /// Only deactivates the canvas. Texts and layout remain until the next Show rewrites them.
        /// </summary>
        public void Hide()
        {
            if (root != null && root.activeSelf)
                root.SetActive(false);
        }

        /// <summary>
        /// Destroying root also removes every child built in the constructor, since they all hang
        /// under it.
        /// </summary>
        public void Destroy()
        {
            if (root != null)
                Object.Destroy(root);
        }
    }
}
