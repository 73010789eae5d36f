using UnityEngine;
using UnityEngine.UI;
using Perimetro.Core;
using Perimetro.Gameplay;

namespace Perimetro.UI
{
    /// <summary>
    /// A dpad made of rounded blocks, with either the horizontal or the vertical arms lit (or all of them), and
    /// dark arrowheads drawn on the lit arms unless every arm is lit.
    /// </summary>
    public static class UiDpadIcon
    {
        /// <summary>
        /// allLit overrides horizontalLit, uses Palette.Shape instead of Palette.Reward, and draws
        /// no arrows.
        /// </summary>
        public static RectTransform Create(Transform parent, float size, bool horizontalLit, bool allLit = false)
        {
            // A square root of side size, anchored at the vertical middle of the parent's left edge.
            var root = UiKit.Rect("DpadIcon", parent);
            void Arm(string name, Vector2 pos, Vector2 dims, Color col)
            {
                var a = UiKit.Block(root, name, col);
                a.sprite = UiShapes.Rounded;                // rounded arms
                a.type = Image.Type.Sliced;
                a.raycastTarget = false;
                UiKit.Place(a.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, dims);
            }
            // The left pivot on the left edge makes the icon start at the parent's left edge.
            UiKit.Place(root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(size, size));
            // For size 100, the arms are 40 by 36 and centered 31 from the middle, so each spans
            // 11 to 51 and overlaps the 36-wide center block.
            float arm = size * 0.36f, lenArm = size * 0.40f;
            float off = size * 0.31f;
            Color lit = allLit ? Palette.Shape : Palette.Reward, dim = new Color(0.30f, 0.30f, 0.35f, 1f);
            Arm("Left", new Vector2(-off, 0f), new Vector2(lenArm, arm), allLit || horizontalLit ? lit : dim);
            Arm("Right", new Vector2(off, 0f), new Vector2(lenArm, arm), allLit || horizontalLit ? lit : dim);
            Arm("Up", new Vector2(0f, off), new Vector2(arm, lenArm), allLit || !horizontalLit ? lit : dim);
            Arm("Down", new Vector2(0f, -off), new Vector2(arm, lenArm), allLit || !horizontalLit ? lit : dim);
            // The center block is always dim.
            Arm("Center", Vector2.zero, new Vector2(arm, arm), dim);
            for (int side = 0; !allLit && side < 2; side++)   // dark arrowheads on the lit arms
            {
                var tri = UiKit.Block(root, "Arrow" + side, new Color(0.12f, 0.10f, 0.02f, 1f));
                tri.sprite = UiShapes.Triangle;
                tri.raycastTarget = false;
                float dir = side == 0 ? 1f : -1f;
                // Side 0 is the left or up arm, side 1 the right or down arm. Their rotations
                // differ by 180 degrees, so the pair points opposite ways.
                Vector2 pos = horizontalLit ? new Vector2(-dir * off, 0f) : new Vector2(0f, dir * off);
                UiKit.Place(tri.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, new Vector2(arm * 0.55f, arm * 0.50f));
                float z = horizontalLit ? side == 0 ? 90f : -90f : side == 0 ? 0f : 180f;
                tri.rectTransform.localRotation = Quaternion.Euler(0f, 0f, z);
            }
            return root;
        }
    }
}
