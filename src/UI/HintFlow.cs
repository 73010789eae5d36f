/*
 * Lays out hint markup as text wrapped to a given width, placing each word and each key cap by
 * hand instead of with a layout group. Set splits the markup into words and caps, the caps built
 * with HintBar.CreateCap, and fills lines greedily. It takes each line's height from its tallest
 * item and then places every item left to right, centred vertically in its line. Finally it sizes
 * the rect to the given width and the summed line heights. The last markup and width are kept, so
 * Rebuild can redo the same layout when the input hints change.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Perimetro.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Renglones a mano: palabras y capturas se colocan una a una y se parten
    /// por el ancho dado. Height se lee de lo que se montó.
    public class HintFlow : MonoBehaviour
    {
        private static readonly Regex Token = new Regex(@"\[([^\]]+)\]");

        private int size = 34;
        private Color color = Color.white;
        private string shown;
        private float shownWidth = -1f;

        public float Height { get; private set; }

        public RectTransform rectTransform { get { return (RectTransform)transform; } }

        public static HintFlow Create(Transform parent, string name, int size, Color color)
        {
            var flow = UiKit.Rect(name, parent).gameObject.AddComponent<HintFlow>();
            flow.size = size;
            flow.color = color;
            return flow;
        }

        private void OnEnable() { InputHints.Changed += Rebuild; Rebuild(); }
        private void OnDisable() { InputHints.Changed -= Rebuild; }

        /// Reconstruye con el mismo marcado cuando cambian las pistas de entrada.
        private void Rebuild()
        {
            var markup = shown;
            var width = shownWidth;
            // Clearing shown makes Set rebuild even though the markup is unchanged; before the
            // first Set there is nothing to redo.
            shown = null;
            if (markup != null) Set(markup, width);
        }

        public void Set(string markup, float width)
        {
            if (markup == null) markup = "";
            // The rebuild is skipped only when both the markup and the width match, so a new width
            // alone re-wraps the text.
            if (markup == shown && Mathf.Approximately(width, shownWidth)) return;
            shown = markup;
            shownWidth = width;

            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }

            // Piezas en orden: palabras y capturas.
            var items = new List<Item>();
            int pos = 0;
            foreach (Match m in Token.Matches(markup))
            {
                AddWords(items, markup.Substring(pos, m.Index - pos));

                float capW;
                float capH;
                var cap = HintBar.CreateCap(transform, m.Groups[1].Value, size, out capW, out capH);
                items.Add(new Item { Rt = (RectTransform)cap.transform, W = capW, H = capH });
                pos = m.Index + m.Length;
            }
            AddWords(items, markup.Substring(pos));

            // At size 34 the gap is 10.2 and the minimum line height is 44.2.
            float gap = size * 0.3f;
            float lineH = size * 1.3f;

            // Empaquetado y alto de cada renglon.
            int[] line = new int[items.Count];
            var lineHs = new List<float> { lineH };
            float x = 0f;
            int ln = 0;
            for (int i = 0; i < items.Count; i++)
            {
                // Starts a new line when the item would pass width, but never for the first item
                // on a line, so an item wider than width sits on a line of its own; x already
                // includes the gap after each placed item.
                if (x > 0f && x + items[i].W > width)
                {
                    ln++;
                    x = 0f;
                    lineHs.Add(lineH);
                }
                line[i] = ln;
                // Line height is the tallest item plus 4: a line of words at size 34 is 48.2 tall,
                // and a line with a 64.6-tall keyboard cap is 68.6 tall.
                lineHs[ln] = Mathf.Max(lineHs[ln], items[i].H + 4f);
                x += items[i].W + gap;
            }

            // Filas de arriba abajo, cada una apoyada en la de arriba.
            var top = new float[lineHs.Count + 1];
            // top[i] is the summed height of the lines above line i, and the last entry is the
            // total height.
            for (int i = 0; i < lineHs.Count; i++) top[i + 1] = top[i] + lineHs[i];

            x = 0f;
            int cur = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (line[i] != cur) { cur = line[i]; x = 0f; }
                var it = items[i];
                it.Rt.anchorMin = it.Rt.anchorMax = new Vector2(0f, 1f);
                it.Rt.pivot = new Vector2(0f, 0.5f);
                it.Rt.sizeDelta = new Vector2(it.W, it.H);
                // With top-left anchors and a left-middle pivot, this puts each item's vertical
                // centre on the centre of its line.
                it.Rt.anchoredPosition = new Vector2(x, -(top[cur] + lineHs[cur] * 0.5f));
                x += it.W + gap;
            }

            Height = top[lineHs.Count];
            rectTransform.sizeDelta = new Vector2(width, Height);
        }

        private void AddWords(List<Item> items, string raw)
        {
            // Splits only on spaces and line breaks; each word gets its own unwrapped label,
            // measured at its preferred width.
            var words = raw.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                var label = UiKit.Label(transform, "Word", words[i], size, TextAnchor.MiddleLeft, color);
                label.horizontalOverflow = HorizontalWrapMode.Overflow;
                float w = label.preferredWidth;
                items.Add(new Item { Rt = label.rectTransform, W = w, H = size * 1.3f });
            }
        }

        private struct Item
        {
            public RectTransform Rt;
            public float W;
            public float H;
        }
    }
}
