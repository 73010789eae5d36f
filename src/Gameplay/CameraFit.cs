using UnityEngine;

namespace Perimetro.Gameplay
{
    // Ajusta el semieje vertical para cubrir siempre el semiancho mínimo del mundo; fuera del rango de aspecto
    // admitido se dejan bandas oscuras a los lados o arriba y abajo.
    public class CameraFit : MonoBehaviour
    {
        public const float MinHalfHeight = 10.6f;
        public const float MinHalfWidth = 11f;
        public const float MaxAspect = 1.9f; // >1.9 se encuadra justo el mundo, las bandas oscuras a los lados
        public const float MinAspect = 1.25f; // <1.25 bandas arriba y abajo en vez de abrir indefinidamente

        int lastW, lastH;
        Camera cam;

        public static void Compute(float screenAspect, out float orthoSize, out Rect rect)
        {
            // Inside the clamped aspect range the whole screen is used; outside it, the viewport
            // rect below keeps the clamped aspect.
            float a = Mathf.Clamp(screenAspect, MinAspect, MaxAspect);
            orthoSize = Mathf.Max(MinHalfHeight, MinHalfWidth / a);
            if (screenAspect > MaxAspect)
            {
                // At aspect 2.4, w = 1.9 / 2.4 ≈ 0.79 and x ≈ 0.10, leaving equal side bands.
                float w = MaxAspect / screenAspect;
                rect = new Rect((1f - w) * 0.5f, 0f, w, 1f);
            }
            else if (screenAspect < MinAspect)
            {
                // At aspect 1.0, h = 1 / 1.25 = 0.8 and y = 0.1.
                float h = screenAspect / MinAspect;
                rect = new Rect(0f, (1f - h) * 0.5f, 1f, h);
            }
            else rect = new Rect(0f, 0f, 1f, 1f);
        }

        public static void Attach(Camera cam)
        {
            if (cam != null && cam.GetComponent<CameraFit>() == null) cam.gameObject.AddComponent<CameraFit>();
        }

        void OnEnable() { cam = GetComponent<Camera>(); Apply(); }
        void Update()
        {
            if (Screen.width != lastW || Screen.height != lastH) Apply();
        }
        void Apply()
        {
            // A zero height would divide by zero in the aspect ratio.
            if (cam == null || Screen.height <= 0) return;
            lastW = Screen.width; lastH = Screen.height;
            Compute((float)Screen.width / Screen.height, out float ortho, out Rect r);
            cam.orthographicSize = ortho;
            cam.rect = r;
        }
    }
}
