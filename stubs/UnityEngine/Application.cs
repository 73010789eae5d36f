// Stand-in for the Unity engine (not Unity's code): the application, the screen and quality
// settings, as the console player sets them.
namespace UnityEngine
{
    public enum SystemLanguage
    {
        Bulgarian = 4,
        Czech = 7,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Finnish = 13,
        French = 14,
        German = 15,
        Greek = 16,
        Hungarian = 18,
        Italian = 21,
        Norwegian = 26,
        Polish = 27,
        Portuguese = 28,
        Romanian = 29,
        Russian = 30,
        Spanish = 34,
        Swedish = 35,
        Turkish = 37,
        Ukrainian = 38,
    }

    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public static class Application
    {
        internal static string persistentPath = "";
        internal static int frameRate = -1;

        public static bool isEditor { get { return false; } }

        /// <summary>The save folder the player was started with.</summary>
        public static string persistentDataPath { get { return persistentPath; } }

        /// <summary>Always English here, so runs do not depend on the machine.</summary>
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }

        public static int targetFrameRate
        {
            get { return frameRate; }
            set { frameRate = value; }
        }

        /// <summary>Asks the player to stop after this frame.</summary>
        public static void Quit()
        {
            Engine.QuitRequested = true;
        }
    }

    public static class Screen
    {
        internal static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }

        public static FullScreenMode fullScreenMode
        {
            get { return mode; }
            set { mode = value; }
        }

        internal static void Reset()
        {
            mode = FullScreenMode.FullScreenWindow;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
