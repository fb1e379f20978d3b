// Stand-in for the engine's SceneManager: a scene is what the host registered under its name
// (EngineLoop.RegisterScene). Loading builds its objects at once; unloading destroys them at the
// end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> registered = new Dictionary<string, Action>();
        private static readonly Dictionary<string, List<GameObject>> loaded = new Dictionary<string, List<GameObject>>();

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!registered.TryGetValue(sceneName, out var build)) throw new ArgumentException($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
            var before = new HashSet<GameObject>(EngineLoop.AllGameObjects());
            build();
            loaded[sceneName] = EngineLoop.AllGameObjects().Where(go => !before.Contains(go) && go.transform.parent == null).ToList();
        }

        public static void UnloadSceneAsync(string sceneName)
        {
            if (!loaded.Remove(sceneName, out var roots)) return;
            foreach (var root in roots) Object.Destroy(root);
        }
    }
}
