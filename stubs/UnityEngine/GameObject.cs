// Stand-in for the Unity engine (not Unity's code): a named object holding a Transform and
// components, with its own active flag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only these members exist here; Unity's GameObject also has CompareTag, Find, SendMessage and
    /// more.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        internal bool activeSelfField = true;
        internal bool keepOnLoad, dying;
        private string tagField = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transformField = (Transform)Engine.Construct(typeof(Transform), this);
            components.Add(transformField);
            Engine.AddRoot(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform
        {
            get { return transformField; }
        }

        public bool activeSelf
        {
            get { return activeSelfField; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformField; t != null; t = t.parentField)
                    if (!t.gameObject.activeSelfField) return false;
                return !destroyed;
            }
        }

        public string tag
        {
            get { return tagField; }
            // Any string is accepted, and null becomes "Untagged", unlike Unity, which throws when
            // the tag is not defined in the project.
            set { tagField = value ?? "Untagged"; }
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool before = activeInHierarchy;
            activeSelfField = value;
            bool after = activeInHierarchy;
            if (before != after) Engine.ActiveChanged(this, after);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (!c.destroyed && c is T t) return t;
            return default(T);
        }

        internal Component AddComponent(Type type)
        {
            return Engine.AddComponent(this, type);
        }

        internal void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in components)
                if (!c.destroyed && c is T t) list.Add(t);
            foreach (Transform child in transformField.children.ToArray())
                child.gameObject.CollectInChildren(list, includeInactive);
        }
    }
}
