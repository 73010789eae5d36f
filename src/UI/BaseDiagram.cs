/*
 * Draws the base as a regular polygon centred on the root rect. Each side gets an edge, each
 * vertex a spoke from the centre, and each face a slot number inside and the occupying module's
 * name and level outside, with the selected slot highlighted. Refresh builds a signature from the
 * side count, the selected slot and each slot's module type and level. It destroys and rebuilds
 * the drawn children only when that signature differs from the last one.
 */
using System.Text;
using UnityEngine;
using Perimetro.Core;
using Perimetro.Gameplay;

namespace Perimetro.UI
{
    /// <summary>The base as an abstract diagram: a regular polygon over a point, one
    /// face per side carrying the module that occupies it, the selected face highlighted.</summary>
    public class BaseDiagram
    {
        private readonly RectTransform root;
        private const float Radius = 170f;
        private const float FaceMargin = 30f;

        public RectTransform Root => root;
        /// <summary>
        /// Signature of the state last drawn, compared in Refresh to skip redundant rebuilds.
        /// </summary>
        private string lastSignature = "";
        private static readonly Color Grey = new Color(0.3f, 0.42f, 0.52f, 1f);
        /// <summary>
        /// Indexed by the integer value of module.Type, so the order has to follow that enum.
        /// </summary>
        private static readonly string[] ModuleNames = { "module.cannon", "module.shield",
            "module.collector", "module.laser", "module.mortar", "module.slower" };

        public BaseDiagram(RectTransform parent)
        {
            root = UiKit.Rect("BaseDiagram", parent);
            UiKit.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(85f, -20f), new Vector2(10f, 10f));
            // Starts hidden; neither Refresh nor Rebuild changes its visibility.
            root.gameObject.SetActive(false);
        }

        public void Refresh(BaseController b)
        {
            if (b == null) return;
            // For example, a 4-sided base with slot 1 selected, a type-0 level-2 module in slot 0
            // and the rest empty gives "4|1|0:2|-|-|-".
            var sb = new StringBuilder().Append(b.Sides).Append('|').Append(b.SelectedSlot);
            for (int i = 0; i < b.Sides; i++)
            {
                var m = b.ModuleAt(i);
                sb.Append('|').Append(m == null ? "-" : ((int)m.Type) + ":" + m.Lvl);
            }
            string signature = sb.ToString();
            if (signature == lastSignature) return;
            lastSignature = signature;
            Rebuild(b);
        }

        private void Rebuild(BaseController b)
        {
            // Removes every previously drawn child before drawing the new state.
            for (int i = root.childCount - 1; i >= 0; i--) Object.Destroy(root.GetChild(i).gameObject);
            int n = b.Sides;
            // Centre-to-edge distance: with Radius 170 and n = 6 it is 170 * cos 30° ≈ 147.2;
            // numbers sit at 60% of it and face labels beyond it.
            float apothem = Radius * Mathf.Cos(Mathf.PI / n);

            for (int i = 0; i < n; i++)
            {
                var highlighted = i == b.SelectedSlot;
                // Edge i joins vertex i to vertex i+1; the selected edge is orange and 14 units
                // thick instead of 6.
                Line(Vertex(i, n), Vertex(i + 1, n), highlighted ? UiTheme.Orange : UiTheme.Ice, highlighted ? 14f : 6f);
                Line(Vector2.zero, Vertex(i, n), UiTheme.CyanSoft, 3f);
            }
            for (int i = 0; i < n; i++)
            {
                var highlighted = i == b.SelectedSlot;
                var module = b.ModuleAt(i);
                var dir = Dir(i, n);

                var num = UiKit.Label(root, "Num" + i, (i + 1).ToString(), highlighted ? 56 : 44, TextAnchor.MiddleCenter,
                    highlighted ? Palette.Reward : Grey);
                UiKit.Place(num.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    dir * (apothem * 0.60f), new Vector2(80f, 70f));

                var text = module == null ? Loc.T("shop.empty") : Loc.T(ModuleNames[(int)module.Type]) + "\nLv " + module.Lvl;
                var color = highlighted ? UiTheme.Orange : module == null ? Grey : UiTheme.Ice;
                var face = UiKit.Label(root, "Face" + i, text, 34, TextAnchor.MiddleCenter, color);
                face.fontStyle = highlighted ? FontStyle.Bold : FontStyle.Normal;
                // The block has to follow its own extent: a still number next to a growing face is ugly.
                float w = face.preferredWidth, h = face.preferredHeight;
                // Projects half the label box onto the face direction, so the label's near side,
                // not its centre, sits FaceMargin past the edge; an upward face adds half the
                // height, a sideways one half the width.
                float reach = Mathf.Abs(dir.x) * w * 0.5f + Mathf.Abs(dir.y) * h * 0.5f;
                UiKit.Place(face.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    dir * (apothem + reach + FaceMargin), new Vector2(w + 20f, h + 10f));
            }
        }

        private static Vector2 Dir(int side, int n)
        {
            // Points at the middle of the side: the vertex angle plus half an angular step, so
            // side 0 of a square points at 90 + 45 = 135 degrees.
            float a = (90f + 360f * side / n + 180f / n) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }

        private static Vector2 Vertex(int k, int n)
        {
            // Vertex 0 is straight up at 90 degrees, and the rest follow counterclockwise in steps
            // of 360/n.
            float a = (90f + 360f * k / n) * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Radius;
        }

        private void Line(Vector2 from, Vector2 to, Color color, float thickness)
        {
            var bar = UiKit.Block(root, "Line", color);
            var rt = bar.rectTransform;
            // A thin block centred on the segment's midpoint, lengthened by the thickness so
            // neighbouring lines overlap at corners, and rotated to the segment's angle.
            var d = to - from;
            UiKit.Place(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                (from + to) * 0.5f, new Vector2(d.magnitude + thickness, thickness));
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            bar.raycastTarget = false;
        }
    }
}
