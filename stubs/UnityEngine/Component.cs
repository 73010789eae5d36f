// Stand-in for the Unity engine (not Unity's code): components, behaviours and scripts. The
// engine calls their messages (Awake, OnEnable, Start, Update, ...) by name, as Unity does.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private readonly GameObject owner;

        protected Component()
        {
            // Components are made only by AddComponent, which names the owner before construction.
            owner = Engine.constructingOwner;
        }

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner == null ? null : owner.transform; }
        }

        internal override string NameValue
        {
            get { return owner == null ? base.NameValue : owner.name; }
            set { if (owner == null) base.NameValue = value; else owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner == null ? default(T) : owner.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (owner != null) owner.CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;

        public bool enabled
        {
            get { return enabledField; }
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                Engine.EnabledChanged(this);
            }
        }

        /// <summary>True while the behaviour is enabled on an object active in the hierarchy.</summary>
        internal bool ActiveAndEnabled
        {
            get { return enabledField && !destroyed && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, enableSent;
        internal Engine.Messages messages;

        /// <summary>Runs the routine up to its first yield now, then resumes it each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        /// <summary>Calls the named method of this script after `time` seconds of game time.</summary>
        public void Invoke(string methodName, float time)
        {
            Engine.Invoke(this, methodName, time);
        }
    }

    /// <summary>A running coroutine; yield it to wait until it ends.</summary>
    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitFor;
        internal int startFrame;
        internal bool done;

        internal Coroutine()
        {
        }
    }
}
