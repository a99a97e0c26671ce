// Stands in for the Unity engine: UnityEngine.SceneManagement; loading the one scene rebuilds it at the end of the frame.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex => 0;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
        public static void LoadScene(int sceneBuildIndex) => PlayerLoopHost.sceneLoadPending = true;
    }
}
