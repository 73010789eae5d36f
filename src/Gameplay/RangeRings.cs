using UnityEngine;

namespace Perimetro.Gameplay
{
    // Anillo con el alcance de los cañones, centrado en la base.
    public class RangeRings : MonoBehaviour
    {
        public static bool Visible = true;

        private const int Segments = 128;
        private const float Thickness = 0.006f;
        private Transform ring;

        void Update()
        {
            BaseController b = BaseController.Instance;
            if (b == null) return;

            // Solo se dibuja si hay algún cañón.
            if (!Visible || b.Count(ModuleType.Cannon) <= 0)
            {
                // The ring is hidden, not destroyed, so the mesh is kept for when cannons return.
                if (ring != null) ring.gameObject.SetActive(false);
                return;
            }

            // La malla se crea una vez; luego solo se escala.
            if (ring == null) ring = Shapes.CreateObject("RangeRing", Shapes.Ring(Segments, 0.994f), Tint.Dim, -5, transform).transform;

            float range = Cannon.SharedRange;

            ring.gameObject.SetActive(true);
            // Follows the base each frame. z is forced to 0.
            ring.position = new Vector3(b.transform.position.x, b.transform.position.y, 0f);
            // Uniform x/y scale, so the ring's size tracks Cannon.SharedRange directly.
            ring.localScale = new Vector3(range, range, 1f);
        }
    }
}
