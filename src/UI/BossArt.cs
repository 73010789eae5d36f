/*
 * Describes boss and elite icons as lists of PolyPart shapes, each given a side count, an offset
 * from the centre and a colour among its arguments. Each list is wrapped in a PopupWindow.IconSpec
 * with a clearance value and a fixed size, 340 for bosses and 230 for elites. ForBoss chooses a
 * composition by key string and falls back to one red polygon with the caller's side count.
 * ForElite chooses by kind number and tints the body gold unless kind is 2.
 */
using System.Collections.Generic;
using UnityEngine;
using Perimetro.Gameplay;

namespace Perimetro.UI
{
    /// <summary>How each boss and elite is drawn: a set of polygon parts with a clearance and a size.</summary>
    public static class BossArt
    {
        private static readonly Color Red = Palette.Danger;
        private static readonly Color Gray = new Color(0.78f, 0.80f, 0.88f, 1f);
        private static readonly Color Cyan = new Color(0.55f, 0.85f, 1f, 1f);
        private static readonly Color Gold = Palette.Reward;

        /// <summary>
        /// Point at an angle in degrees, counterclockwise from +x, at distance r; Dir(90, 1.85) is
        /// (0, 1.85), straight up.
        /// </summary>
        private static Vector2 Dir(float deg, float r) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad)) * r;

        public static PopupWindow.IconSpec ForBoss(string key, int sides)
        {
            var parts = new List<PolyPart>();
            // Kept by the fallback case; every named key sets its own value.
            float clearance = 1.25f;
            switch (key)
            {
                case "centinela":
                    parts.Add(new PolyPart(6, Vector2.zero, 0f, 1f, Red));
                    // Six grey hexagons ring the red core 1.85 out, at 60-degree steps starting
                    // straight up, with clearance widened to 2.4.
                    for (int i = 0; i < 6; i++) parts.Add(new PolyPart(6, Dir(90f + 60f * i, 1.85f), 0f, 0.42f, Gray));
                    clearance = 2.4f;
                    break;
                case "enjambre":
                    parts.Add(new PolyPart(8, Vector2.zero, 0f, 1f, Red));
                    // Eight triangles at 45-degree steps, each turned by the same multiple of 45
                    // as its position angle.
                    for (int i = 0; i < 8; i++) parts.Add(new PolyPart(3, Dir(90f + 45f * i, 1.7f), 45f * i, 0.26f, Red));
                    clearance = 2.05f;
                    break;
                case "blindado":
                    parts.Add(new PolyPart(9, Vector2.zero, 0f, 1f, Gray));
                    parts.Add(new PolyPart(3, new Vector2(0, 1.45f), 0f, 0.62f, Gray));
                    clearance = 2.1f;
                    break;
                case "circulo":
                    // Three concentric 48-sided rings at scales 1, 0.66 and 0.36, with six grey
                    // hexagons around them.
                    parts.Add(new PolyPart(48, Vector2.zero, 0f, 1.00f, Red));
                    parts.Add(new PolyPart(48, Vector2.zero, 0f, 0.66f, Red));
                    parts.Add(new PolyPart(48, Vector2.zero, 0f, 0.36f, Red));
                    for (int i = 0; i < 6; i++) parts.Add(new PolyPart(6, Dir(90f + 60f * i, 1.5f), 0f, 0.26f, Gray));
                    clearance = 1.85f;
                    break;
                case "orbitador":
                    parts.Add(new PolyPart(4, Vector2.zero, 0f, 0.85f, Red));
                    // Four triangles at 0, 90, 180 and 270 degrees, each turned 90 degrees less
                    // than its position angle, inside a cyan 48-sided ring of scale 2.1.
                    for (int i = 0; i < 4; i++) parts.Add(new PolyPart(3, Dir(90f * i, 1.45f), 90f * i - 90f, 0.50f, Red));
                    parts.Add(new PolyPart(48, Vector2.zero, 0f, 2.1f, Cyan));
                    clearance = 2.2f;
                    break;
                case "espejo":
                    parts.Add(new PolyPart(4, new Vector2(-1.2f, 0), 0f, 1f, Red));
                    // The second square mirrors the first across the centre at 45% alpha.
                    parts.Add(new PolyPart(4, new Vector2(1.2f, 0), 0f, 1f, new Color(Red.r, Red.g, Red.b, 0.45f)));
                    clearance = 2.3f;
                    break;
                case "colmena":
                    parts.Add(new PolyPart(6, Vector2.zero, 0f, 1f, Red));
                    for (int i = 0; i < 6; i++)
                    {
                        // Six triangles start at 120 degrees and step by 60, each turned 90
                        // degrees less than its position angle, so the first sits at Dir(120,
                        // 1.155) turned 30 degrees.
                        float ang = 120f + 60f * i;
                        parts.Add(new PolyPart(3, Dir(ang, 1.155f), ang - 90f, 0.577f, Red));
                    }
                    clearance = 1.95f;
                    break;
                case "eclipse":
                    parts.Add(new PolyPart(4, Vector2.zero, 0f, 1f, Red));
                    parts.Add(new PolyPart(48, Vector2.zero, 0f, 0.55f, Red));
                    clearance = 1.25f;
                    break;
                case "nucleo":
                    parts.Add(new PolyPart(3, Vector2.zero, 0f, 1f, Red));
                    // Four triangles share the centre, turned 0, 30, 60 and 90 degrees, around a
                    // small gold hexagon.
                    parts.Add(new PolyPart(3, Vector2.zero, 30f, 1f, Red));
                    parts.Add(new PolyPart(3, Vector2.zero, 60f, 1f, Red));
                    parts.Add(new PolyPart(3, Vector2.zero, 90f, 1f, Red));
                    parts.Add(new PolyPart(6, Vector2.zero, 0f, 0.22f, Gold));
                    clearance = 1.2f;
                    break;
                default:
                    // Any key not listed draws a single red polygon with the caller's side count
                    // at the default clearance.
                    parts.Add(new PolyPart(sides, Vector2.zero, 0f, 1f, Red));
                    break;
            }
            return new PopupWindow.IconSpec(parts.ToArray(), clearance, 340f);
        }

        public static PopupWindow.IconSpec ForElite(int kind, int sides)
        {
            // Kind 2 uses the heal colour; every other kind is gold.
            var tint = kind == 2 ? Palette.Heal : Gold;
            var parts = new List<PolyPart> { new PolyPart(sides, Vector2.zero, 0f, 1f, tint) };
            float clearance = 1.25f;
            if (kind == 1)
            {
                // Kind 1 adds ten small copies of the body shape in a ring 0.55 out, at 36-degree
                // steps starting from 18 degrees.
                for (int i = 0; i < 10; i++)
                    parts.Add(new PolyPart(sides, Dir(18f + 36f * i, 0.55f), 0f, 0.15f, Gold));
            }
            else if (kind == 2)
            {
                // Kind 2 adds a half-transparent 48-sided ring of scale 1.45 in its own tint and
                // widens clearance to 1.55.
                parts.Add(new PolyPart(48, Vector2.zero, 0f, 1.45f, new Color(tint.r, tint.g, tint.b, 0.5f)));
                clearance = 1.55f;
            }
            else
            {
                // Every other kind gets two gold triangles below the body, at -1.55 and -2.05, the
                // lower one fainter, with the largest elite clearance of 2.3.
                parts.Add(new PolyPart(3, new Vector2(0f, -1.55f), 0f, 0.34f, Gold));
                parts.Add(new PolyPart(3, new Vector2(0f, -2.05f), 0f, 0.34f, new Color(Gold.r, Gold.g, Gold.b, 0.55f)));
                clearance = 2.3f;
            }
            return new PopupWindow.IconSpec(parts.ToArray(), clearance, 230f);
        }
    }
}
