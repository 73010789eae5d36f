// Stand-in for the Unity engine (not Unity's code): position, rotation and scale of an object
// and its place among its parent's children.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionField;
        internal Quaternion localRotationField = Quaternion.identity;
        internal Vector3 localScaleField = new Vector3(1f, 1f, 1f);

        // Made only by GameObject and AddComponent.
        internal Transform()
        {
        }

        // --- local values ---

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        internal virtual Vector3 GetLocalPosition()
        {
            return localPositionField;
        }

        internal virtual void SetLocalPosition(Vector3 value)
        {
            localPositionField = value;
        }

        public Quaternion localRotation
        {
            get { return localRotationField; }
            set { localRotationField = value.Normalized(); }
        }

        public Vector3 localScale
        {
            get { return localScaleField; }
            set { localScaleField = value; }
        }

        /// <summary>
        /// Read-only here, and there is no world eulerAngles; Unity lets both be read and set.
        /// </summary>
        public Vector3 localEulerAngles
        {
            get { return localRotationField.EulerAngles(); }
        }

        // --- world values ---

        public Vector3 position
        {
            get { return parentField == null ? localPosition : parentField.TransformPoint(localPosition); }
            set { localPosition = parentField == null ? value : parentField.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentField == null ? localRotationField : Quaternion.Mul(parentField.rotation, localRotationField); }
            set { localRotation = parentField == null ? value : Quaternion.Mul(parentField.rotation.Inverse(), value); }
        }

        public Vector3 lossyScale
        {
            get { return parentField == null ? localScaleField : Vector3.Scale(parentField.lossyScale, localScaleField); }
        }

        public Vector3 up
        {
            get { return rotation * new Vector3(0f, 1f, 0f); }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotationField * Vector3.Scale(localScaleField, position);
            return parentField == null ? p : parentField.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = parentField == null ? position : parentField.InverseTransformPoint(position);
            p = localRotationField.Inverse() * (p - localPosition);
            return new Vector3(Div(p.x, localScaleField.x), Div(p.y, localScaleField.y), Div(p.z, localScaleField.z));
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            localRotation = Quaternion.Mul(localRotationField, Quaternion.Euler(xAngle, yAngle, zAngle));
        }

        // --- hierarchy ---

        public Transform parent
        {
            // Only SetParent can change the parent here; Unity's parent property also has a
            // setter.
            get { return parentField; }
        }

        internal Transform Root
        {
            get
            {
                Transform t = this;
                while (t.parentField != null) t = t.parentField;
                return t;
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new IndexOutOfRangeException("Transform child out of bounds");
            return children[index];
        }

        /// <summary>A child by name, or a path "a/b" through children (inactive ones too).</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentField) return;
            for (Transform p = parent; p != null; p = p.parentField)
                if (p == this) return; // would make a cycle
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool before = gameObject.activeInHierarchy;

            Siblings.Remove(this);
            parentField = parent;
            Siblings.Add(this);

            if (worldPositionStays)
            {
                rotation = worldRot;
                Vector3 ps = parent == null ? new Vector3(1f, 1f, 1f) : parent.lossyScale;
                localScaleField = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                position = worldPos;
            }
            bool after = gameObject.activeInHierarchy;
            if (before != after) Engine.ActiveChanged(gameObject, after);
        }

        // The list this transform sits in: its parent's children, or the scene's roots.
        internal List<Transform> Siblings
        {
            get { return parentField != null ? parentField.children : Engine.roots; }
        }

        public int GetSiblingIndex()
        {
            return Siblings.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> list = Siblings;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling()
        {
            SetSiblingIndex(0);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        /// <summary>Enumerates the children (a copy, so the loop may change them).</summary>
        public IEnumerator GetEnumerator()
        {
            // Unity's enumerator walks the live child list, so changes during a loop shift what it
            // visits; this copy does not.
            return children.ToArray().GetEnumerator();
        }
    }
}
