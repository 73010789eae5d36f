/*
 * Turns hint markup, where bracketed tokens such as [E] become key caps and the text between them
 * becomes outlined labels, into a horizontal row of UI children, and rebuilds that row when the
 * bar's key, the localization or the input hints change. HintBar owns the row and rebuilds it from
 * scratch in SetMarkup, while CreateCap builds a single cap and is also called by HintFlow. A cap
 * whose label is in the VirtualKeys table gets a HintCap, which highlights on hover. On a left
 * click, VirtualKeys queues a press of that key on the current keyboard, and a hidden Releaser
 * object releases it a few frames later.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Perimetro.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Marcado de pista con [Teclas]. Cada captura es un botón con marco.
    public class HintBar : MonoBehaviour
    {
        /// <summary>
        /// Captures the text inside each pair of square brackets; brackets cannot nest, and an
        /// unmatched [ stays as plain text.
        /// </summary>
        private static readonly Regex Token = new Regex(@"\[([^\]]+)\]");
        private static readonly Color LineColor = UiTheme.Ice;
        private static readonly Color FaceColor = UiTheme.PanelSolid;

        /// <summary>
        /// When true and the markup yields at most one text label, SetMarkup moves the text labels
        /// ahead of the caps, so "[E] Use" shows as "Use [E]".
        /// </summary>
        public bool CapsLast;

        /// <summary>
        /// Font size for the text labels; CreateCap also scales each cap from it.
        /// </summary>
        private int size = 26;
        private Color color = Color.white;
        private string key;
        /// <summary>
        /// Last markup drawn; SetMarkup skips the rebuild when it is handed the same string again.
        /// </summary>
        private string shown;
        private HorizontalLayoutGroup row;

        public RectTransform rectTransform { get { return (RectTransform)transform; } }

        /// <summary>
        /// The layout group sizes children from their preferred sizes without stretching them.
        /// OnEnable already ran Refresh during AddComponent, when row and key were still unset, so
        /// the key is assigned last and the explicit Refresh draws once everything is in place.
        /// </summary>
        public static HintBar Create(Transform parent, string name, string key, int size, TextAnchor anchor, Color color)
        {
            var rect = UiKit.Rect(name, parent);
            var bar = rect.gameObject.AddComponent<HintBar>();
            bar.size = size;
            bar.color = color;
            bar.row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            bar.row.childAlignment = Align(anchor);
            bar.row.spacing = 8;
            bar.row.childControlWidth = true;
            bar.row.childControlHeight = true;
            bar.row.childForceExpandWidth = false;
            bar.row.childForceExpandHeight = false;
            bar.key = key;
            bar.Refresh();
            return bar;
        }

        /// <summary>
        /// Keeps only the horizontal part of the anchor: any left anchor gives MiddleLeft, any
        /// right anchor gives MiddleRight, and every other value, the centre column included, gives
        /// MiddleCenter.
        /// </summary>
        private static TextAnchor Align(TextAnchor a)
        {
            switch (a)
            {
                case TextAnchor.UpperLeft:
                case TextAnchor.MiddleLeft:
                case TextAnchor.LowerLeft:
                    return TextAnchor.MiddleLeft;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:
                    return TextAnchor.MiddleRight;
            }
            return TextAnchor.MiddleCenter;
        }

        private void OnEnable() { Loc.Changed += Refresh; InputHints.Changed += Refresh; Refresh(); }
        private void OnDisable() { Loc.Changed -= Refresh; InputHints.Changed -= Refresh; }

        /// Cambia la clave de traducción y actualiza en el sitio.
        public void SetKey(string newKey)
        {
            if (key == newKey) return;
            key = newKey;
            Refresh();
        }

        private void Refresh()
        {
            // Nothing is drawn before Create has set row, and a bar made with a null key, as
            // HintColumn's rows are, changes only through SetMarkup.
            if (row == null || string.IsNullOrEmpty(key)) return;
            SetMarkup(InputHints.T(key));
        }

        /// Pinta directamente un marcado [Teclas] | texto. Para avisos sin clave.
        public void SetMarkup(string markup)
        {
            // Null is treated as empty, which clears the row.
            if (markup == null) markup = "";
            if (markup == shown) return;
            shown = markup;

            // Destroy takes effect only at the end of the frame, so each old child is deactivated
            // first, which hides it and takes it out of the layout group at once.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }

            // Children destroyed above are still counted in childCount during this call, so the
            // new children start at this index, and the counting and reordering below start here
            // to skip the old ones.
            int firstText = transform.childCount;
            int pos = 0;
            // Each token adds the text before it and then its cap, and pos moves past the closing
            // bracket; "Press [E] to use" gives Text "Press", Cap "E", Text "to use".
            foreach (Match m in Token.Matches(markup))
            {
                AddText(markup.Substring(pos, m.Index - pos));
                AddCap(m.Groups[1].Value);
                pos = m.Index + m.Length;
            }
            // Adds the text after the last token, or the whole string when there are no tokens.
            AddText(markup.Substring(pos));

            // Counts only the text labels; caps and Gap spacers are not counted.
            int texts = 0;
            for (int i = firstText; i < transform.childCount; i++)
            {
                if (transform.GetChild(i).name != "Text") continue;
                texts++;
            }
            // With one text label or none, each text label is moved to the front of the new
            // children in turn, keeping their order, so the caps end up after the text; with two
            // or more labels the markup order stays.
            if (CapsLast && texts <= 1)
            {
                int index = firstText;
                for (int i = firstText; i < transform.childCount; i++)
                {
                    var t = transform.GetChild(i);
                    if (t.name == "Text") t.SetSiblingIndex(index++);
                }
            }
        }

        /// <summary>
        /// Trimmed text gets an outlined label that may overflow its rect horizontally; blank
        /// pieces add no label.
        /// </summary>
        private void AddText(string raw)
        {
            string text = raw.Trim();
            if (text.Length > 0)
            {
                var label = UiKit.Label(transform, "Text", text, size, TextAnchor.MiddleLeft, color);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                UiKit.Outlined(label, 1.7f);
            }
            // Raw text ending in at least two spaces also adds a spacer 1.4 × size wide after its
            // label, 36.4 units at size 26.
            if (text.Length > 0 && raw.EndsWith("  "))
                UiKit.Rect("Gap", transform).gameObject.AddComponent<LayoutElement>().minWidth = size * 1.4f;
        }

        private void AddCap(string label)
        {
            float w;
            float h;
            // Fixes the cap's layout size to what CreateCap measured and forbids stretching, so
            // the layout group gives it exactly w × h.
            var cap = CreateCap(transform, label, size, out w, out h).AddComponent<LayoutElement>();
            cap.minWidth = cap.preferredWidth = w;
            cap.minHeight = cap.preferredHeight = h;
            cap.flexibleWidth = cap.flexibleHeight = 0f;
        }

        /// La captura: marco redondeado y relleno. Clic = tecla virtual
        /// (HintCap.OnPointerClick).
        public static GameObject CreateCap(Transform parent, string label, int size, out float w, out float h)
        {
            // At size 26, pad is 23.4 and side is 49.4; keyboard caps are side tall and at least
            // side wide.
            float pad = size * 0.9f;
            float side = size * 1.9f;

            // On gamepad this exact label is drawn as a D-pad icon, a square 2.4 × size on each
            // side.
            if (InputHints.UsingGamepad && label == "D-Pad ←→")
            {
                float dpadSize = size * 2.4f;
                var dpad = UiDpadIcon.Create(parent, dpadSize, true, false);
                w = h = dpadSize;
                return dpad.gameObject;
            }

            if (InputHints.UsingGamepad)
            {
                // Pad button art is used when PadButtons returns it; on null the keyboard cap
                // below is built instead.
                var button = PadButtons.Create(parent, label, size, out w, out h);
                if (button != null) return button;
            }

            var frame = UiKit.Block(parent, "Cap", LineColor);
            frame.sprite = UiShapes.Rounded;
            frame.type = Image.Type.Sliced;
            // Only labels in the VirtualKeys table catch pointer events, and only those get a
            // HintCap below.
            frame.raycastTarget = VirtualKeys.Has(label);

            var face = UiKit.Block(frame.rectTransform, "Face", FaceColor);
            face.sprite = UiShapes.Rounded;
            face.type = Image.Type.Sliced;
            face.raycastTarget = false;
            var fr = face.rectTransform;
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = Vector2.one;
            // The face is inset 2 units on every side, so a 2-unit border of LineColor from the
            // frame shows around it.
            fr.offsetMin = new Vector2(2f, 2f);
            fr.offsetMax = new Vector2(-2f, -2f);

            // The label is stretched over the whole frame and centred, two points smaller than the
            // bar's text.
            var text = UiKit.Label(frame.rectTransform, "Label", label, size - 2, TextAnchor.MiddleCenter, LineColor);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            var tr = text.rectTransform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero;
            tr.offsetMax = Vector2.zero;

            if (frame.raycastTarget)
            {
                var cap = frame.gameObject.AddComponent<HintCap>();
                cap.Label = label;
                cap.Frame = frame;
                cap.Face = face;
                cap.Text = text;
            }

            // Width grows with the label: at size 26 a label 40 wide gives max(49.4, 63.4) = 63.4.
            w = Mathf.Max(side, text.preferredWidth + pad);
            h = side;
            return frame.gameObject;
        }
    }

    /// Realce al señalar y simulación de pulsación con el botón izquierdo.
    public class HintCap : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        /// <summary>
        /// Hover colours: the frame and text take Hot, and the face takes HotFace.
        /// </summary>
        private static readonly Color Hot = Gameplay.Palette.Reward;
        private static readonly Color HotFace = new Color(0.20f, 0.15f, 0.03f, 1f);

        public string Label;
        public Image Frame;
        public Image Face;
        public Text Text;

        private Color frameColor;
        private Color faceColor;
        private Color textColor;
        private bool captured;
        private bool hover;

        /// <summary>
        /// Saves the colours the cap has at its first hover, once only, so that every exit restores
        /// them; a colour set on these graphics after that first hover is overwritten by the next
        /// Apply.
        /// </summary>
        private void Capture()
        {
            if (captured) return;
            captured = true;
            frameColor = Frame.color;
            faceColor = Face.color;
            textColor = Text.color;
        }

        private void Apply()
        {
            // Before the first hover there is nothing to restore, so an early exit or OnDisable
            // leaves the colours alone.
            if (!captured || Frame == null) return;
            Frame.color = hover ? Hot : frameColor;
            Face.color = hover ? HotFace : faceColor;
            Text.color = hover ? Hot : textColor;
        }

        public void OnPointerEnter(PointerEventData e) { Capture(); hover = true; Apply(); }
        public void OnPointerExit(PointerEventData e) { hover = false; Apply(); }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button taps; Tap ignores labels that are not in its table.
            if (e.button != PointerEventData.InputButton.Left) return;
            VirtualKeys.Tap(Label);
        }

        /// <summary>
        /// Dropping the highlight here means a cap hidden while hovered comes back in its normal
        /// colours.
        /// </summary>
        private void OnDisable() { hover = false; Apply(); }
    }

    /// Pulsar el botón envía la misma tecla que el jugador.
    public static class VirtualKeys
    {
        /// <summary>
        /// Maps label text to a keyboard key; lookups are exact and case-sensitive, and Enter and
        /// Backspace each have two labels.
        /// </summary>
        private static readonly Dictionary<string, Key> Map = new Dictionary<string, Key>
        {
            { "Q", Key.Q }, { "W", Key.W }, { "E", Key.E }, { "R", Key.R }, { "T", Key.T },
            { "U", Key.U }, { "X", Key.X }, { "G", Key.G }, { "N", Key.N }, { "P", Key.P },
            { "V", Key.V }, { "M", Key.M }, { "Z", Key.Z }, { "Y", Key.Y }, { "B", Key.B },
            { "+", Key.NumpadPlus }, { "-", Key.NumpadMinus },
            { "1", Key.Digit1 }, { "2", Key.Digit2 }, { "3", Key.Digit3 },
            { "Tab", Key.Tab }, { "Esc", Key.Escape }, { "Intro", Key.Enter }, { "Enter", Key.Enter },
            { "Retroceso", Key.Backspace }, { "Backspace", Key.Backspace }, { "←", Key.LeftArrow }, { "→", Key.RightArrow }
        };

        public static bool Has(string label)
        {
            return Map.ContainsKey(label);
        }

        public static void Tap(string label)
        {
            Key key;
            if (!Map.TryGetValue(label, out key)) return;
            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            // Queues a keyboard state in which only this key is down; a negative time stamps the
            // event with the current time.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key), -1);

            // The release is queued later by Releaser, so the press stays down for a few frames
            // before it is released.
            Releaser.Instance.ReleaseSoon(keyboard);
        }

        private class Releaser : MonoBehaviour
        {
            /// <summary>
            /// Created lazily on a hidden object that is kept across scene loads.
            /// </summary>
            private static Releaser instance;
            private Keyboard keyboard;
            private int framesLeft;

            public static Releaser Instance
            {
                get
                {
                    if (instance == null)
                    {
                        var go = new GameObject("VirtualKeys");
                        go.hideFlags = HideFlags.HideAndDontSave;
                        DontDestroyOnLoad(go);
                        instance = go.AddComponent<Releaser>();
                    }
                    return instance;
                }
            }

            public void ReleaseSoon(Keyboard kb)
            {
                // A new tap replaces any pending release and restarts the count.
                keyboard = kb;
                framesLeft = 3;
            }

            private void Update()
            {
                if (keyboard == null) return;
                // framesLeft starts at 3, so the third Update after ReleaseSoon sends the release.
                if (--framesLeft > 0) return;
                // An empty KeyboardState has no key down, so this releases every key on that
                // keyboard.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(), -1);
                keyboard = null;
            }
        }
    }
}
