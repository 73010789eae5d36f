/*
 * Lays out one translated hint string as a column of HintBar rows anchored at the bottom-left of
 * its parent, splitting the text at runs of three or more whitespace characters, and resizes
 * itself to fit the rows shown. Create builds all eight rows at once with no key of their own, so
 * only this component's Refresh fills them through SetMarkup. Rows past the line count get empty
 * markup and draw nothing. Refresh runs on a key change and whenever the localization or the input
 * hints change.
 */
using System.Text.RegularExpressions;
using Perimetro.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Perimetro.UI
{
    /// Una pista por renglón, abajo a la izquierda.
    /// Alto y ancho cambian con los renglones.
    public class HintColumn : MonoBehaviour
    {
        /// <summary>
        /// Only runs of three or more whitespace characters split rows, so single and double spaces
        /// stay inside a row, where HintBar reads a trailing double space as a gap.
        /// </summary>
        private static readonly Regex Groups = new Regex(@"\s{3,}");
        public const float RowH = 74f;
        public const float Edge = 10f;

        private const int MaxRows = 8;

        private string key;
        private RectTransform box;
        private HintBar[] rows;

        public float Height { get; private set; }
        public float Width { get; private set; }

        public static HintColumn Create(Transform parent, string name, string key, int size, Color color)
        {
            var rect = UiKit.Rect(name, parent);
            UiKit.Place(rect, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, Edge), new Vector2(480f, RowH));
            var col = rect.gameObject.AddComponent<HintColumn>();
            col.box = rect;
            col.key = key;
            col.rows = new HintBar[MaxRows];

            // The top of row i sits i × RowH below the top of the box, and each row keeps its caps
            // after its text.
            for (int i = 0; i < MaxRows; i++)
            {
                col.rows[i] = HintBar.Create(rect, "Row" + i, null, size, TextAnchor.MiddleLeft, color);
                col.rows[i].CapsLast = true;
                UiKit.Place(col.rows[i].rectTransform,
                    new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                    new Vector2(Edge, -i * RowH), new Vector2(-2 * Edge, RowH));
            }
            col.Refresh();
            return col;
        }

        public void SetKey(string newKey)
        {
            if (key == newKey) return;
            key = newKey;
            Refresh();
        }

        /// <summary>
        /// OnEnable runs during AddComponent, before Create fills rows, hence the null check.
        /// </summary>
        private void OnEnable() { Loc.Changed += Refresh; InputHints.Changed += Refresh; if (rows != null) Refresh(); }
        private void OnDisable() { Loc.Changed -= Refresh; InputHints.Changed -= Refresh; }

        private void Refresh()
        {
            if (rows == null || string.IsNullOrEmpty(key)) return;

            string[] lines = Groups.Split(InputHints.T(key).Trim());
            // Lines past MaxRows are dropped.
            int count = Mathf.Min(lines.Length, MaxRows);
            float widest = 0f;

            for (int i = 0; i < MaxRows; i++)
            {
                rows[i].SetMarkup(i < count ? lines[i] : "");
                if (i < count) widest = Mathf.Max(widest, LayoutUtility.GetPreferredWidth(rows[i].rectTransform));
            }

            // Three lines give a box 222 tall; the width is the widest row's preferred width plus
            // Edge on each side.
            Height = count * RowH;
            Width = widest + 2 * Edge;
            box.sizeDelta = new Vector2(Width, Height);
        }
    }
}
