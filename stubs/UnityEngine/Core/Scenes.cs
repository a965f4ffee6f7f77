// Stand-in for Unity's SceneManager and Scene: scene 0 is built by the game class that the player's scene list names.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        internal Scene(int handle) { this.handle = handle; }

        public GameObject[] GetRootGameObjects()
        {
            int self = handle;
            return Engine.AllGameObjects().Where(g => g.SceneHandle == self && g.transform.parent == null).ToArray();
        }
    }

    public class SceneManager
    {
        internal const int DontDestroyScene = -1;
        static int nextHandle = 1;
        internal static int ActiveHandle = 1;
        static readonly HashSet<int> loaded = new HashSet<int> { 1 };

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(int sceneBuildIndex) => Engine.RequestSceneLoad(sceneBuildIndex);

        internal static void ResetForLoad()
        {
            Engine.DestroySceneObjects(g => g.SceneHandle != DontDestroyScene);
            loaded.Clear();
            ActiveHandle = ++nextHandle;
            loaded.Add(ActiveHandle);
        }

        public static Scene CreateScene(string sceneName)
        {
            int handle = ++nextHandle;
            loaded.Add(handle);
            return new Scene(handle);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!loaded.Contains(scene.handle)) return false;
            ActiveHandle = scene.handle;
            return true;
        }

        /// <summary>
        /// Objects are destroyed at once in this stub, and only the completion waits for the posted
        /// callback, while Unity unloads the scene over later frames.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var operation = new AsyncOperation();
            Engine.DestroySceneObjects(g => g.SceneHandle == scene.handle);
            loaded.Remove(scene.handle);
            if (ActiveHandle == scene.handle) ActiveHandle = loaded.Where(h => h != DontDestroyScene).DefaultIfEmpty(1).First();
            Engine.Post(operation.Internal_Complete);
            return operation;
        }
    }
}
