// Stands in for UnityEngine.SceneManagement (Scene and SceneManager over the scenes EngineHost registers).
namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded (or once loaded) scene, known by its handle.</summary>
    public struct Scene
    {
        private readonly int handle;

        internal Scene(int handle)
        {
            this.handle = handle;
        }

        /// <summary>The scene's name ("DontDestroyOnLoad" for the kept objects' scene).</summary>
        public string name => SceneInfo.NameOf(handle);

        /// <summary>Registration order of the scene, or -1.</summary>
        public int buildIndex => SceneInfo.BuildIndexOf(handle);

        /// <summary>True while the scene is loaded.</summary>
        internal bool isLoaded => EngineHost.FindScene(handle)?.Loaded ?? false;

        /// <summary>The scene's live root GameObjects, in creation order.</summary>
        public GameObject[] GetRootGameObjects()
        {
            return isLoaded ? EngineHost.RootsOf(handle) : new GameObject[0];
        }
    }

    /// <summary>Loads the scenes that the start registered with EngineHost.</summary>
    public static class SceneManager
    {
        /// <summary>The scene new GameObjects go into.</summary>
        public static Scene GetActiveScene()
        {
            return new Scene(EngineHost.ActiveSceneHandle);
        }

        /// <summary>Switches to the named scene on a later frame (once allowSceneActivation is true);
        /// null when no scene has that name.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            int index = EngineHost.BuildIndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("[SceneManager] Scene '" + sceneName + "' is not registered.");
                return null;
            }
            return EngineHost.QueueSceneLoad(index);
        }

        /// <summary>Switches to the scene with that build index on a later frame; null when there is none.</summary>
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex)
        {
            return EngineHost.QueueSceneLoad(sceneBuildIndex);
        }
    }

    /// <summary>What EngineHost keeps about a scene.</summary>
    internal sealed class SceneInfo
    {
        private static readonly System.Collections.Generic.Dictionary<int, SceneInfo> Ever = new System.Collections.Generic.Dictionary<int, SceneInfo>();

        public SceneInfo(int handle, string name, int buildIndex)
        {
            Handle = handle;
            Name = name;
            BuildIndex = buildIndex;
            lock (Ever)
            {
                Ever[handle] = this;
            }
        }

        public int Handle { get; }

        public string Name { get; }

        public int BuildIndex { get; }

        public bool Loaded { get; set; }

        /// <summary>The name a handle had, even after unloading.</summary>
        public static string NameOf(int handle)
        {
            lock (Ever)
            {
                return Ever.TryGetValue(handle, out SceneInfo info) ? info.Name : string.Empty;
            }
        }

        /// <summary>The build index a handle had, even after unloading.</summary>
        public static int BuildIndexOf(int handle)
        {
            lock (Ever)
            {
                return Ever.TryGetValue(handle, out SceneInfo info) ? info.BuildIndex : -1;
            }
        }
    }
}
