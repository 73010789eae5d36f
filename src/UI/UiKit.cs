using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Builders for the code-made UI: every screen puts its rects, blocks, labels and cards
    /// together through these, so they share one font and one look.
    /// </summary>
    public static class UiKit
    {
        // Padding between a card's edge and its text; the left side also clears the stripe.
        private const float CardPadLeft = 30f;
        private const float CardPadRight = 24f;
        private const float CardPadY = 16f;
        private const float StripeWidth = 6f;

        private static Font font;

        /// <summary>The project font, shared by uGUI labels and world-space TextMesh labels.</summary>
        public static Font Font
        {
            get
            {
                if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return font;
            }
        }

        /// <summary>A new child GameObject with a RectTransform, not yet placed.</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        public static void Place(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
            Vector2 anchoredPosition, Vector2 sizeDelta)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPosition;
            rt.sizeDelta = sizeDelta;
        }

        /// <summary>A child Image of one flat colour.</summary>
        public static Image Block(Transform parent, string name, Color color)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.color = color;
            return img;
        }

        /// <summary>A child Text in the project font, with rich text on. It takes no raycasts.</summary>
        public static Text Label(Transform parent, string name, string text, int size, TextAnchor anchor, Color color)
        {
            var t = Rect(name, parent).gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = size;
            t.supportRichText = true;
            t.alignment = anchor;
            t.color = color;
            t.raycastTarget = false;
            t.text = text;
            return t;
        }

        /// <summary>
        /// A Label showing the localisation key, kept current on language and input-device changes
        /// by LocText.
        /// </summary>
        public static Text LocLabel(Transform parent, string name, string key, int size, TextAnchor anchor, Color color)
        {
            var t = Label(parent, name, "", size, anchor, color);
            t.gameObject.AddComponent<LocText>().Key = key;
            return t;
        }

        /// <summary>A child holding the Graphic T. Decorative, so it takes no raycasts.</summary>
        public static T Gfx<T>(Transform parent, string name) where T : Graphic
        {
            var g = Rect(name, parent).gameObject.AddComponent<T>();
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// A panel card: the Image is its shade, with children Fill (face), Outline (chamfered
        /// rule) and Stripe (accent on the left edge). Callers place it; FitCard sizes it to
        /// its label.
        /// </summary>
        public static Image Card(RectTransform parent, string name)
        {
            var card = Block(parent, name, new Color(0.01f, 0.04f, 0.08f, 0.88f));
            card.raycastTarget = false;
            var rt = card.rectTransform;

            var fill = Block(rt, "Fill", new Color(0.04f, 0.14f, 0.22f, 0.45f));
            fill.raycastTarget = false;
            Stretch(fill.rectTransform, 3f);

            var outline = Gfx<HudFrame>(rt, "Outline");
            outline.Set(false, 2f, 14f, UiTheme.CyanSoft);
            Stretch(outline.rectTransform, 0f);

            var stripe = Block(rt, "Stripe", UiTheme.Orange);
            stripe.raycastTarget = false;
            Place(stripe.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f),
                new Vector2(8f, 0f), new Vector2(StripeWidth, -20f));
            return card;
        }

        /// <summary>The wrapping text of a card, laid out by FitCard.</summary>
        public static Text CardLabel(Image card, int size, TextAnchor anchor, Color color)
        {
            var t = Label(card.rectTransform, "Label", "", size, anchor, color);
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Shows the card only while its label has text, and then sizes it around the text,
        /// wrapped within maxWidth × maxHeight (padding included).
        /// </summary>
        public static void FitCard(Image card, Text label, float maxWidth, float maxHeight)
        {
            bool show = !string.IsNullOrEmpty(label.text);
            if (card.gameObject.activeSelf != show) card.gameObject.SetActive(show);
            if (!show) return;

            float padX = CardPadLeft + CardPadRight;
            var lr = label.rectTransform;
            lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 0.5f);
            lr.pivot = new Vector2(0.5f, 0.5f);
            lr.anchoredPosition = new Vector2((CardPadLeft - CardPadRight) * 0.5f, 0f);

            // The unwrapped width first, then the height once wrapped at the width it gets. The
            // extra pixel keeps a line that just fits from wrapping on rounding.
            float w = Mathf.Max(1f, Mathf.Min(maxWidth - padX, label.preferredWidth + 1f));
            lr.sizeDelta = new Vector2(w, lr.sizeDelta.y);
            float h = Mathf.Max(1f, Mathf.Min(maxHeight - 2f * CardPadY, label.preferredHeight));
            lr.sizeDelta = new Vector2(w, h);
            card.rectTransform.sizeDelta = new Vector2(w + padX, h + 2f * CardPadY);
        }

        /// <summary>A dark outline around a label, so it reads over the playfield.</summary>
        public static void Outlined(Text text, float distance)
        {
            var o = text.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.85f);
            o.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>A faint engineering grid (HudGrid) stretched over rt.</summary>
        public static void GridOver(RectTransform rt)
        {
            var grid = Gfx<HudGrid>(rt, "Grid");
            grid.color = new Color(0.20f, 0.88f, 1.00f, 0.045f);
            Stretch(grid.rectTransform, 0f);
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
