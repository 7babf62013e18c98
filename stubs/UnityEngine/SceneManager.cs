// Stand-in for Unity's SceneManager and Scene (UnityEngine.SceneManagement): a scene is only a name.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal Scene(string name) => this.name = name;

        public string name { get; }
    }

    public static partial class SceneManager
    {
        private static Scene s_active = new Scene("start");

        public static Scene GetActiveScene() => s_active;

        /// <summary>Switches to the scene at once; objects are kept (DontDestroyOnLoad is not tracked).</summary>
        public static void LoadScene(string sceneName) => s_active = new Scene(sceneName);
    }
}
