// Stand-in for the Unity engine's scene management: one scene is loaded and active at start, and
// others load and unload on a later frame. Scenes have no content of their own here.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    // Scenes compare by identity: a scene loaded again under the same name is another scene.
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle, string name)
        {
            m_Handle = handle;
            this.name = name;
        }

        public string name { get; private set; }

        public static bool operator ==(Scene x, Scene y)
        {
            return x.m_Handle == y.m_Handle;
        }

        public static bool operator !=(Scene x, Scene y)
        {
            return x.m_Handle != y.m_Handle;
        }

        public override bool Equals(object other)
        {
            return (other is Scene) && (this == (Scene)other);
        }

        public override int GetHashCode()
        {
            return m_Handle;
        }
    }

    public static class SceneManager
    {
        private static readonly List<Scene> s_Loaded = new List<Scene>();
        private static Scene s_Active;
        private static int s_LastHandle;

        internal static void Reset(string firstSceneName)
        {
            s_Loaded.Clear();
            s_Active = new Scene(++s_LastHandle, firstSceneName);
            s_Loaded.Add(s_Active);
        }

        public static Scene GetActiveScene()
        {
            return s_Active;
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!s_Loaded.Contains(scene))
            {
                return false;
            }
            s_Active = scene;
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            return s_Loaded.FirstOrDefault(scene => scene.name == name);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return new AsyncOperation(() => s_Loaded.Add(new Scene(++s_LastHandle, sceneName)));
        }

        // Unloading destroys the scene's objects; when it was the active scene, another loaded one
        // becomes active.
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Scene scene = GetSceneByName(sceneName);
            return new AsyncOperation(() =>
            {
                foreach (var gameObject in GameObject.s_All.Where(gameObject => gameObject.m_Scene == scene).ToArray())
                {
                    Object.Destroy(gameObject);
                }
                s_Loaded.Remove(scene);
                if ((s_Active == scene) && (s_Loaded.Count > 0))
                {
                    s_Active = s_Loaded[0];
                }
            });
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    // Abstract, as in Unity 2017: each event type is a subclass.
    public abstract class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            m_Listeners.Add(call);
        }

        public void RemoveListener(UnityAction<T0> call)
        {
            m_Listeners.RemoveAll(listener => listener.Equals(call));
        }

        public void Invoke(T0 arg0)
        {
            foreach (var listener in m_Listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}
