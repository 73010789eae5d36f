// Stand-in for the Unity engine (not Unity's code): scene loading. The console player registers
// the scenes; a load happens at the end of the current frame.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>At the end of this frame, destroys the objects not kept by DontDestroyOnLoad and builds the named scene.</summary>
        public static void LoadScene(string sceneName)
        {
            Engine.RequestScene(sceneName);
        }
    }
}
