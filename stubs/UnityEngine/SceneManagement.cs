// Stand-in of the Unity engine, written from the plug-in's calls: the loaded scenes and their roots.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        // The scene's index plus 3 (a default Scene is not valid); -1 is DontDestroyOnLoad.
        private readonly int handle;

        internal Scene(int index)
        {
            handle = index + 3;
        }

        private int Index => handle - 3;

        private Engine.SceneData Data
        {
            get
            {
                if (handle == 0)
                    return null;
                if (Index == Engine.DontDestroyScene)
                    return Engine.dontDestroyOnLoad;
                return Index >= 0 && Index < Engine.scenes.Count ? Engine.scenes[Index] : null;
            }
        }

        public bool IsValid() => Data != null;
        public bool isLoaded => Data != null;
        public string name => Data?.name;

        public GameObject[] GetRootGameObjects()
        {
            if (Data == null)
                return new GameObject[0];
            int index = Index;
            return Engine.SceneRoots().Where(t => t.go.sceneIndex == index).Select(t => t.go).ToArray();
        }
    }

    public static class SceneManager
    {
        public static int sceneCount => Engine.scenes.Count;

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= Engine.scenes.Count)
                throw new System.ArgumentException("Invalid scene index");
            return new Scene(index);
        }

        // An invalid scene when no loaded scene has that build index, as Unity answers.
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            for (int i = 0; i < Engine.scenes.Count; i++)
                if (Engine.scenes[i].buildIndex == buildIndex)
                    return new Scene(i);
            return default;
        }
    }
}
