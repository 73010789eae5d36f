using UnityEngine;

namespace Perimetro.Gameplay
{
    /// <summary>
    /// Lane markers: two stacked chevrons at the angle of every shown lane.
    /// </summary>
    public class LaneMarkers : MonoBehaviour
    {
        /// <summary>
        /// Lanes beyond six are not shown.
        /// </summary>
        private const int MaxLanes = 6;
        private const float EdgeMargin = 0.9f;               // keeps the marker inside the screen edge
        private readonly Transform[] markers = new Transform[MaxLanes];
        private readonly float[] angles = new float[MaxLanes];
        private int count;
        private bool preview;

        private void Awake()
        {
            for (var i = 0; i < MaxLanes; i++)
            {
                var lane = new GameObject("Lane" + i).transform;
                lane.SetParent(transform, false);
                for (var k = 0; k < 2; k++)
                    for (var j = -1; j <= 1; j += 2)
                    {
                        // Each level is a pair of arms tilted ±40° from pointing inward, forming a
                        // chevron; two levels stack along the lane.
                        var m = Shapes.CreateObject("Arm", Shapes.Barrel(), Tint.Danger, 4, lane);
                        // The second chevron sits 0.55 units further out along the lane.
                        m.transform.localPosition = new Vector3(0f, 0.55f * k, 0f);
                        m.transform.localRotation = Quaternion.Euler(0f, 0f, 180f + 40f * j);
                        m.transform.localScale = new Vector3(0.11f, 0.5f, 1f);
                    }
                lane.gameObject.SetActive(false);
                markers[i] = lane;
            }
        }

        public void Show(float[] laneAngles, bool isPreview = false)
        {
            count = Mathf.Min(MaxLanes, laneAngles.Length);
            preview = isPreview;
            for (var i = 0; i < MaxLanes; i++)
            {
                var on = i < count;
                markers[i].gameObject.SetActive(on);
                // Angles of hidden slots go stale, but they are never read, because every loop
                // stops at count.
                if (on) angles[i] = laneAngles[i];
            }
            Place();
        }

        public void Hide() => Show(new float[0], false);

        /// <summary>Distance from the center along the lane: the shared cannon range, pulled in so the
        /// marker stays EdgeMargin inside the visible screen edge.
        /// </summary>
        private float RadiusFor(float angleDegrees)
        {
            float cap = Cannon.SharedRange;
            var cam = Camera.main;
            if (cam == null) return cap;
            float rad = angleDegrees * Mathf.Deg2Rad;
            float cosA = Mathf.Abs(Mathf.Cos(rad)), sinA = Mathf.Abs(Mathf.Sin(rad));
            float halfH = cam.orthographicSize, halfW = halfH * cam.aspect;
            // Distance along the ray to the nearer screen edge, measured from the world origin.
            // With halfH 7.5 and a 16:9 view (halfW ≈ 13.33): 13.33 at 0° and 7.5 at 90°.
            // Near-zero cos or sin is guarded to avoid a division by zero.
            float wallT = Mathf.Min(cosA > 0.001f ? halfW / cosA : float.MaxValue,
                                    sinA > 0.001f ? halfH / sinA : float.MaxValue);
            // At 90° this gives 7.5 - 0.9 = 6.6, unless the cannon range is shorter.
            return Mathf.Min(cap, wallT - EdgeMargin);
        }

        private void Place()
        {
            for (var i = 0; i < count; i++)
            {
                if (markers[i] == null) continue;
                float rad = angles[i] * Mathf.Deg2Rad;
                markers[i].position = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f) * RadiusFor(angles[i]);
                markers[i].rotation = Quaternion.Euler(0f, 0f, angles[i] - 90f);   // local +y out the spoke
            }
        }

        private void Update()
        {
            Place();   // re-placed every frame so a camera change keeps the markers on screen
            float hz = preview ? 3f : 7f;                      // previews pulse slower and softer
            float amp = preview ? 0.12f : 0.2f;
            for (var i = 0; i < count; i++)
            {
                if (markers[i] == null) continue;
                // Adding i offsets each lane's phase, so the markers do not pulse in unison.
                float p = 1f + amp * Mathf.Sin(Time.unscaledTime * hz + i);
                markers[i].localScale = new Vector3(p, p, 1f);
            }
        }
    }
}
