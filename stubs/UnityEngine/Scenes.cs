// Stand-in for Unity's scene management: one active scene, whose name a runner sets (StandIn.LoadScene). A GameObject
// belongs to the scene that was active when it was made; loading does not destroy anything.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "" };
        static int nextHandle = 2;
        public static Scene GetActiveScene() => active;
        internal static void Load(string name) => active = new Scene { handle = nextHandle++, name = name };
    }
}

namespace UnityEngine
{
    public static partial class StandIn
    {
        public static void LoadScene(string name) => SceneManagement.SceneManager.Load(name);
    }
}
