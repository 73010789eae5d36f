// Stand-in for the Unity engine (not Unity's code): a rotation as a unit quaternion. Euler
// angles are in degrees and apply z first, then x, then y, as in Unity.
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        /// <summary>
        /// The components are internal here, while Unity's x, y, z and w are public fields.
        /// </summary>
        internal float x;
        internal float y;
        internal float z;
        internal float w;

        internal Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion qx = Axis(1f, 0f, 0f, x), qy = Axis(0f, 1f, 0f, y), qz = Axis(0f, 0f, 1f, z);
            return Mul(qy, Mul(qx, qz));
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        /// <summary>
        /// Unity composes rotations with a public * operator on two quaternions; this stub has only
        /// this internal Mul, and its only operator is Quaternion times Vector3.
        /// </summary>
        internal static Quaternion Mul(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        internal Quaternion Inverse()
        {
            return new Quaternion(-x, -y, -z, w);
        }

        internal Quaternion Normalized()
        {
            float m = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return m < 1e-6f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
        }

        /// <summary>Euler angles in degrees, each in [0, 360).</summary>
        internal Vector3 EulerAngles()
        {
            float m02 = 2f * (x * z + w * y), m12 = 2f * (y * z - w * x), m22 = 1f - 2f * (x * x + y * y);
            float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
            float m00 = 1f - 2f * (y * y + z * z), m20 = 2f * (x * z - w * y);
            double ex, ey, ez;
            if (Math.Abs(m12) < 0.99999f)
            {
                ex = Math.Asin(-m12);
                ey = Math.Atan2(m02, m22);
                ez = Math.Atan2(m10, m11);
            }
            else
            {
                ex = m12 < 0f ? Math.PI / 2 : -Math.PI / 2;
                ey = Math.Atan2(-m20, m00);
                ez = 0.0;
            }
            return new Vector3(Deg(ex), Deg(ey), Deg(ez));
        }

        private static float Deg(double radians)
        {
            double d = radians * 180.0 / Math.PI;
            d %= 360.0;
            if (d < 0) d += 360.0;
            if (d >= 359.9999) d = 0;
            return (float)d;
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            float tx = 2f * (rotation.y * point.z - rotation.z * point.y);
            float ty = 2f * (rotation.z * point.x - rotation.x * point.z);
            float tz = 2f * (rotation.x * point.y - rotation.y * point.x);
            return new Vector3(
                point.x + rotation.w * tx + (rotation.y * tz - rotation.z * ty),
                point.y + rotation.w * ty + (rotation.z * tx - rotation.x * tz),
                point.z + rotation.w * tz + (rotation.x * ty - rotation.y * tx));
        }
    }
}
