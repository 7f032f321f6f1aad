// Stand-in for the Unity engine's UnityEngine.SceneManagement: the active scene, its root
// objects and the sceneLoaded event, which EngineLoop.LoadScene raises.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;

        public GameObject[] GetRootGameObjects() => EngineLoop.RootsOf(data).ToArray();
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(EngineLoop.activeScene);

        internal static void RaiseSceneLoaded(Scene scene)
        {
            foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    // The mode is always Single in this stub; Unity passes the mode the scene was
                    // loaded with.
                    handler(scene, LoadSceneMode.Single);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}
