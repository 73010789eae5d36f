// Stand-in for the Unity engine (not Unity's code): the base of every engine object, with the
// lifetime check that makes a destroyed object compare equal to null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    public class Object
    {
        private static int nextId;

        internal readonly int id = ++nextId;
        internal bool destroyed;
        private string objectName = "";

        public string name
        {
            get { return NameValue; }
            set { NameValue = value ?? ""; }
        }

        // A component's name is its GameObject's.
        internal virtual string NameValue
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>Destroys the object now, or after t seconds of game time.</summary>
        public static void Destroy(Object obj, float t = 0)
        {
            if (obj == null) return;
            if (t > 0f) Engine.DestroyLater(obj, t);
            else Engine.DestroyNow(obj);
        }

        /// <summary>Keeps the object's root when another scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) return;
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.gameObject;
            if (go == null) return;
            go.transform.Root.gameObject.keepOnLoad = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object o in Engine.FindActive(typeof(T))) return (T)o;
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Engine.FindActive(typeof(T))) list.Add((T)o);
            return list.ToArray();
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed;
            bool yNull = (object)y == null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && (object)o == null) return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return id;
        }
    }
}
