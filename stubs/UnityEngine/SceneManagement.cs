// Stand-in for the Unity engine, written for this project: scenes. A scene is what the builder that
// the start registered under its name makes; StandIn/World.cs loads it at the start of the next
// frame.
using StandIn;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
    }

    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            Handle = handle;
        }

        public string name { get; }
        /// <summary>
        /// Each load makes a new scene; zero is no scene at all (a prefab's).
        /// </summary>
        internal int Handle { get; }

        public static bool operator ==(Scene left, Scene right) => left.Handle == right.Handle;

        public static bool operator !=(Scene left, Scene right) => left.Handle != right.Handle;

        public override bool Equals(object other) => other is Scene scene && scene == this;

        public override int GetHashCode() => Handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => World.Active;

        /// <summary>
        /// The scene loads at the start of the next frame, before its Start and Update.
        /// </summary>
        public static void LoadScene(string sceneName) => World.PendingScene = sceneName;

        internal static void Replaced(Scene previous, Scene next)
        {
            World.Safely(() => sceneUnloaded?.Invoke(previous));
            World.Safely(() => activeSceneChanged?.Invoke(previous, next));
            World.Safely(() => sceneLoaded?.Invoke(next, LoadSceneMode.Single));
        }

        internal static void Forget()
        {
            activeSceneChanged = null;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
