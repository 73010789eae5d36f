/*
 * Builds simplified gamepad glyphs as UI images from a label string. Create maps each known label
 * to a builder and reports, through w and h, the footprint it takes. Most builders stack pieces
 * the same way: a rim in the Line colour, a face in the Face colour inset 2.5 units inside it, and
 * a bold centred letter or symbol on top. Every image turns raycastTarget off, so the glyphs never
 * catch pointer clicks. Except for the D-Pad, the root is placed with left-middle (0, 0.5)
 * vectors, so a caller can line pieces up by advancing the returned width.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// <summary>
    /// Piezas del mando (ilustraciones simplificadas): botones redondos con su letra, gatillos como píldoras.
    /// El D-Pad usa su propio icono, UiDpadIcon.
    /// </summary>
    public static class PadButtons
    {
        /// <summary>
        /// Read from the palette once, when the type is first used.
        /// </summary>
        static readonly Color Line = Gameplay.Palette.Shape;
        static readonly Color Face = Gameplay.Palette.Background;

        /// <summary>Construye la pieza pedida y devuelve su GameObject. size = tamaño del texto; w/h = tamaño ocupado.</summary>
        public static GameObject Create(Transform parent, string label, int size, out float w, out float h)
        {
            // The footprint scales with the text size. For example, size 20 gives d = 38, so LB
            // takes 55.1 × 30.4 with text size 16.
            float d = size * 1.9f;
            // Round glyphs keep this square footprint. Only pills and the horizontal stick
            // overwrite w or h.
            w = h = d;
            switch (label)
            {
                case "A":
                    return Round(parent, d, "A", size, new Color(0.45f, 0.9f, 0.45f));
                case "B":
                    return Round(parent, d, "B", size, new Color(1f, 0.4f, 0.4f));
                case "X":
                    return Round(parent, d, "X", size, new Color(0.45f, 0.7f, 1f));
                case "Y":
                    return Round(parent, d, "Y", size, new Color(1f, 0.85f, 0.3f));
                case "LB":
                    w = d * 1.45f; h = d * 0.8f;
                    return Pill(parent, w, h, "LB", size - 4);
                case "RB":
                    w = d * 1.45f; h = d * 0.8f;
                    return Pill(parent, w, h, "RB", size - 4);
                case "LT":
                    w = d * 1.25f; h = d;
                    return Pill(parent, w, h, "LT", size - 4);
                case "RT":
                    w = d * 1.25f; h = d;
                    return Pill(parent, w, h, "RT", size - 4);
                case "L3":
                    return Round(parent, d, "L3", size - 4, Line);
                case "R3":
                    return Round(parent, d, "R3", size - 4, Line);
                case "L":
                    return Stick(parent, d, "L", size);
                case "R":
                    return Stick(parent, d, "R", size);
                case "R ←→":
                    w = d * 1.75f;
                    return StickHorizontal(parent, d, w, "R", size);
                case "Start":
                    return Symbol(parent, d, true);
                case "Select":
                    return Symbol(parent, d, false);
                case "D-Pad":
                    // Icono propio.
                    return UiDpadIcon.Create(parent, d, false, true).gameObject;
                // An unknown label returns null, but w and h are still set to d.
                default:
                    return null;
            }
        }

        // ------------------------------------------------------------------ primitivas
        static Image Disc(Transform parent, string name, Color c)
        {
            var im = UiKit.Block(parent, name, c);
            // Disc images use the shared disc sprite and are not sliced, so they scale as a whole.
            im.sprite = UiShapes.Disc;
            im.raycastTarget = false;
            return im;
        }
        static Image Rounded(Transform parent, string name, Color c)
        {
            var im = UiKit.Block(parent, name, c);
            im.sprite = UiShapes.Rounded;
            // Sliced keeps the sprite's corner radius when the image is stretched into a pill,
            // instead of squashing the corners.
            im.type = Image.Type.Sliced;
            im.raycastTarget = false;
            return im;
        }

        /// <summary>
        /// Stretches rt over its whole parent and leaves an inset gap on every side. The face
        /// pieces use this gap to let the rim show as an outline.
        /// </summary>
        static void Fill(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        static Text Letter(Transform parent, string text, int size, Color color)
        {
            var t = UiKit.Label(parent, "Letter", text, size, TextAnchor.MiddleCenter, color);
            // Overflow keeps two-character labels such as L3 or RB on one line when they are wider
            // than the piece.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.fontStyle = FontStyle.Bold;
            // An inset of 0 makes the text box cover its parent exactly, so MiddleCenter centres
            // the letter on the piece.
            Fill(t.rectTransform, 0f);
            return t;
        }

        static GameObject Round(Transform parent, float d, string text, int size, Color letter)
        {
            var rim = Disc(parent, "PadButton", Line);
            UiKit.Place(rim.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(d, d));
            var face = Disc(rim.rectTransform, "Face", Face);
            Fill(face.rectTransform, 2.5f);
            // The letter is two points smaller than requested. L3 and R3 already pass size - 4, so
            // they end up at size - 6.
            Letter(rim.rectTransform, text, size - 2, letter);
            return rim.gameObject;
        }

        static GameObject Pill(Transform parent, float w, float h, string text, int size)
        {
            var rim = Rounded(parent, "PadButton", Line);
            UiKit.Place(rim.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(w, h));
            var face = Rounded(rim.rectTransform, "Face", Face);
            Fill(face.rectTransform, 2.5f);
            // Pill text uses the rim colour, while round buttons get a per-letter colour from
            // Create.
            Letter(rim.rectTransform, text, size, Line);
            return rim.gameObject;
        }

        /// <summary>Stick analógico (L, R): disco con cabeza centrada y letra.</summary>
        static GameObject Stick(Transform parent, float d, string text, int size)
        {
            var rim = Disc(parent, "PadButton", Line);
            UiKit.Place(rim.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(d, d));
            var face = Disc(rim.rectTransform, "Face", Face);
            Fill(face.rectTransform, 2.5f);
            // The head is a filled disc 62% of the stick's diameter, drawn over the face.
            var head = Disc(rim.rectTransform, "Head", Line);
            head.rectTransform.anchorMin = head.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            head.rectTransform.sizeDelta = new Vector2(d * 0.62f, d * 0.62f);
            // The letter is drawn in the face colour on top of the Line-coloured head, so it reads
            // inverted compared with the other buttons.
            Letter(head.rectTransform, text, size - 4, Face);
            return rim.gameObject;
        }

        /// <summary>Stick con flechas a izquierda/derecha.</summary>
        static GameObject StickHorizontal(Transform parent, float d, float width, string text, int size)
        {
            var root = UiKit.Rect("PadStickLR", parent);
            UiKit.Place(root, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(width, d));
            // Stick places itself with left-middle vectors. The next lines re-anchor and re-pivot
            // it to the centre so that a zero anchoredPosition centres it in root.
            var stick = Stick(root, d, text, size);
            var rt = (RectTransform)stick.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;

            float arm = d * 0.3f;
            // With width = 1.75 d this margin is 0.375 d on each side.
            float end = (width - d) * 0.5f;     // del borde del stick al borde del conjunto
            for (int i = 0; i < 2; i++)
            {
                var arrow = UiKit.Block(root, i == 0 ? "ArrowLeft" : "ArrowRight", Gameplay.Palette.Reward);
                arrow.sprite = UiShapes.Triangle;
                arrow.raycastTarget = false;
                // Each arrow centres in the middle of its margin. With width = 1.75 d that puts it
                // at ±(0.5 d + 0.1875 d) = ±0.6875 d.
                float x = (i == 0 ? -1f : 1f) * (d * 0.5f + end * 0.5f);
                UiKit.Place(arrow.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    new Vector2(x, 0f), new Vector2(arm, arm * 1.1f));
                // The two arrows get opposite quarter turns so they mirror each other on the left
                // and right.
                arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? 90f : -90f);
            }
            return root.gameObject;
        }

        /// <summary>Start: tres barras. Select: dos fichas.</summary>
        static GameObject Symbol(Transform parent, float d, bool start)
        {
            var outer = Disc(parent, "PadButton", Line);
            UiKit.Place(outer.rectTransform, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                Vector2.zero, new Vector2(d, d));
            var face = Disc(outer.rectTransform, "Face", Face);
            Fill(face.rectTransform, 2.5f);

            if (start)
            {
                void Bar(float y)
                {
                    var b = Rounded(outer.rectTransform, "Bar", Line);
                    b.rectTransform.anchorMin = b.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    b.rectTransform.sizeDelta = new Vector2(d * 0.46f, d * 0.08f);
                    b.rectTransform.anchoredPosition = new Vector2(0f, y);
                }
                // The three bars are 0.46 d wide and 0.08 d thick, spaced 0.15 d apart around the
                // centre.
                Bar(d * 0.15f); Bar(0f); Bar(-d * 0.15f);
            }
            else
            {
                for (int i = 0; i < 2; i++)
                {
                    var sheet = Rounded(outer.rectTransform, "Sheet", Line);
                    sheet.rectTransform.anchorMin = sheet.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    sheet.rectTransform.sizeDelta = new Vector2(d * 0.32f, d * 0.26f);
                    // The two sheets are offset diagonally by ±0.06 d. The second is created
                    // later, so it draws over the first.
                    sheet.rectTransform.anchoredPosition = new Vector2(i == 0 ? -d * 0.06f : d * 0.06f, i == 0 ? d * 0.06f : -d * 0.06f);
                    var inner = Rounded(sheet.rectTransform, "Inner", Face);
                    // An inset of 2 leaves a Line-coloured border around each sheet's
                    // face-coloured inside.
                    Fill(inner.rectTransform, 2f);
                }
            }
            return outer.gameObject;
        }
    }
}
