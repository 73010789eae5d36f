using UnityEngine;

namespace Perimetro.Gameplay
{
    // Anillo con un único hueco: los enemigos no pueden atravesarlo fuera del hueco.
    public static class RingGate
    {
        public static bool Active;
        public static Vector2 Center;
        public static float Radius;
        public static float GapDeg;
        public static float HalfDeg;

        // Un enemigo no puede cruzar este segmento si cruza la circunferencia fuera del hueco.
        public static bool Blocks(Vector2 from, Vector2 to)
        {
            float d0 = (from - Center).magnitude, d1 = (to - Center).magnitude;
            // Only a step from outside to on-or-inside the circle can be blocked.
            if (!(d0 > Radius && d1 <= Radius)) return false;
            float a = Mathf.Atan2(from.y - Center.y, from.x - Center.x) * Mathf.Rad2Deg;
            // Checks the start point's angle against the gap centre, wrapped to ±180 degrees.
            return Mathf.Abs(Mathf.DeltaAngle(a, GapDeg)) > HalfDeg;
        }
    }
}
