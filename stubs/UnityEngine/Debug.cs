// Stand-in for the Unity engine (not Unity's code): the log. Lines go to the player's output.
namespace UnityEngine
{
    public static class Debug
    {
        internal static bool development;

        public static bool isDebugBuild { get { return development; } }

        public static void Log(object message) { Engine.Log("log: " + message); }
        public static void LogWarning(object message) { Engine.Log("warning: " + message); }
        public static void LogError(object message) { Engine.Log("error: " + message); }
    }
}
