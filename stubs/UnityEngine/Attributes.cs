// Stand-in for the Unity engine (not Unity's code): the attributes scripts put on fields,
// methods and classes.
using System;

namespace UnityEngine
{
    /// <summary>Makes a private field part of the saved data (JsonUtility reads it).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad = 1,
    }

    /// <summary>A static method the player calls at start, before or after the first scene.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        internal readonly RuntimeInitializeLoadType loadType;

        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }
    }

    /// <summary>Scripts with a lower order update first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        internal readonly int order;

        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }
    }
}
