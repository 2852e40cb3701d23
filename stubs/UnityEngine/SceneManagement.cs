// Stand-in for Unity's scene loading (UnityEngine.SceneManagement). The host gives the build scenes'
// paths and a builder; a load asked for is done when the host finishes it at the start of a frame:
// the old scene's objects go, the builder makes the new one, then Awake and OnEnable are sent.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static string[] buildScenePaths = new string[0];
        public static Action<int> sceneBuilder;
        static int pending = -1;

        public static int sceneCountInBuildSettings => buildScenePaths.Length;

        public static void LoadSceneAsync(int sceneBuildIndex)
        {
            pending = sceneBuildIndex;
        }

        public static void FinishPendingLoad()
        {
            if (pending < 0)
                return;
            var index = pending;
            pending = -1;
            foreach (var g in GameObject.all.ToArray())
                Object.Destroy(g);
            sceneBuilder(index);
            var scene = GameObject.all.ToArray();
            foreach (var g in scene)
                g.Send("Awake");
            foreach (var g in scene)
                if (GameObject.all.Contains(g))
                    g.Send("OnEnable");
        }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath) => Array.IndexOf(SceneManager.buildScenePaths, scenePath);
    }
}
