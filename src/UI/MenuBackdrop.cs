using Perimetro.Gameplay;
using UnityEngine;

namespace Perimetro.UI
{
    /// <summary>
    /// The world-space field behind the main menu: a slowly turning hexagonal perimeter with a
    /// core and a scatter of faint stars, drawn with the game's own shapes to the right of the
    /// menu rows. It follows the camera's size, so it keeps its place on the screen.
    /// </summary>
    public class MenuBackdrop : MonoBehaviour
    {
        // Where the field sits, in halves of the view: centre x as a share of the half-width,
        // centre y and radius as shares of the half-height.
        private const float CentreX = 0.48f;
        private const float CentreY = 0.12f;
        private const float Radius = 0.55f;
        private const int StarCount = 40;
        private const float TurnSpeed = 6f;    // degrees per second

        private Transform root, ring, inner;
        private bool laidOut;
        private float x01, y01;

        private void Awake()
        {
            root = new GameObject("MenuBackdrop").transform;
            root.SetParent(transform, false);

            ring = Shapes.CreateObject("Perimeter", Shapes.Ring(6, 0.97f), Tint.Shape, 0, root).transform;
            inner = Shapes.CreateObject("InnerRing", Shapes.Ring(6, 0.96f), Tint.Dim, 0, root).transform;
            inner.localScale = new Vector3(0.62f, 0.62f, 1f);
            var core = Shapes.CreateObject("Core", Shapes.Polygon(6), Tint.Reward, 1, root).transform;
            core.localScale = new Vector3(0.12f, 0.12f, 1f);

            // A fixed seed, so the sky is the same each time the menu opens.
            var rnd = new System.Random(7);
            for (int i = 0; i < StarCount; i++)
            {
                float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                float d = 1.15f + (float)rnd.NextDouble() * 0.75f;
                var star = Shapes.CreateObject("Star", Shapes.Polygon(4), Tint.Dim, -1, root).transform;
                star.localPosition = new Vector3(Mathf.Cos(a) * d, Mathf.Sin(a) * d, 0f);
                float s = 0.012f + (float)rnd.NextDouble() * 0.02f;
                star.localScale = new Vector3(s, s, 1f);
            }
        }

        public void SetVisible(bool visible)
        {
            if (root != null) root.gameObject.SetActive(visible);
        }

        /// <summary>
        /// False until the field has been laid out against the camera. Then x01 is the field's
        /// centre as a 0..1 share of the screen width and y01 its lower edge as a 0..1 share of
        /// the screen height.
        /// </summary>
        public bool TryGetLayout(out float x01, out float y01)
        {
            x01 = this.x01;
            y01 = this.y01;
            return laidOut;
        }

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null || root == null) return;
            float halfH = cam.orthographicSize;
            float halfW = halfH * cam.aspect;
            Vector3 eye = cam.transform.position;
            float r = halfH * Radius;
            root.position = new Vector3(eye.x + halfW * CentreX, eye.y + halfH * CentreY, 0f);
            root.localScale = new Vector3(r, r, 1f);

            ring.localRotation = Quaternion.Euler(0f, 0f, Time.unscaledTime * TurnSpeed);
            inner.localRotation = Quaternion.Euler(0f, 0f, -Time.unscaledTime * TurnSpeed * 1.5f);

            x01 = 0.5f + CentreX * 0.5f;
            y01 = 0.5f + (CentreY - Radius) * 0.5f;
            laidOut = true;
        }
    }
}
