// Stand-in for what the Unity player does around the game's scripts: the device it runs on, the
// player loop, calling scripts' messages by name, and the game's Resources folders. Only the host
// example and the tests call this class; the module's own code never does.
using System;
using System.IO;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineStandIn
    {
        // The device profile. The defaults, set by Reset, are a supported Android phone.
        public static RuntimePlatform platform;
        public static GraphicsDeviceType graphicsDeviceType;
        public static int systemMemorySize;
        public static int processorCount;
        public static bool hasFrontCamera;
        public static string streamingAssetsFolder;
        public static string persistentDataPath;

        public static int coroutineCount
        {
            get { return Coroutine.s_Running.Count; }
        }

        // Puts an asset in the game's Resources folders, for Resources.Load.
        public static void AddResource(string path, Object asset)
        {
            Resources.s_Assets[path] = asset;
        }

        // Starts the player anew: no objects, coroutines or resources, one scene, the default
        // device and settings, and the folders under the current directory.
        public static void Reset()
        {
            foreach (var gameObject in GameObject.s_All.ToArray())
            {
                Object.Destroy(gameObject);
            }
            Coroutine.s_Running.Clear();
            AsyncOperation.s_Pending.Clear();
            Resources.s_Assets.Clear();
            SceneManager.Reset("Game");

            platform = RuntimePlatform.Android;
            graphicsDeviceType = GraphicsDeviceType.OpenGLES3;
            systemMemorySize = 3072;
            processorCount = 8;
            hasFrontCamera = true;
            streamingAssetsFolder = Path.GetFullPath("StreamingAssets");
            persistentDataPath = Path.GetFullPath("PersistentData");

            Time.frameCount = 0;
            Time.unscaledDeltaTime = 0f;
            Time.realtimeSinceStartup = 0f;
            Time.timeScale = 1f;
            Application.targetFrameRate = -1;
            AudioListener.volume = 1f;
            QualitySettings.blendWeights = BlendWeights.FourBones;
            RenderSettings.fog = false;
            RenderSettings.fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            RenderSettings.fogDensity = 0.01f;
            RenderSettings.fogStartDistance = 0f;
            RenderSettings.fogEndDistance = 300f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
        }

        // One frame, in Unity's order: scene operations finish, Update on active enabled behaviours,
        // coroutines, OnRenderImage beside enabled cameras, then WaitForEndOfFrame. A frame lasts
        // 1/targetFrameRate seconds (1/60 when that is 0 or less).
        public static void PlayFrame()
        {
            float deltaTime = 1f / ((Application.targetFrameRate > 0) ? Application.targetFrameRate : 60);
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            AsyncOperation.CompletePending();

            foreach (var gameObject in GameObject.s_All.ToArray())
            {
                CallBehaviours(gameObject, "Update");
            }
            Coroutine.Resume(false);
            foreach (var camera in Object.FindObjectsOfType<Camera>())
            {
                if (camera.enabled)
                {
                    CallBehaviours(camera.gameObject, "OnRenderImage", new RenderTexture(), new RenderTexture());
                }
            }
            Coroutine.Resume(true);
        }

        private static void CallBehaviours(GameObject gameObject, string methodName, params object[] args)
        {
            foreach (var component in gameObject.m_Components.ToArray())
            {
                var behaviour = component as MonoBehaviour;
                if ((behaviour != null) && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Call(behaviour, methodName, args);
                }
            }
        }

        // Calls a script's method by name, private too, with the arguments where it takes them. As
        // in Unity, an exception is logged and the player goes on.
        internal static void Call(Component component, string methodName, params object[] args)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(component, (method.GetParameters().Length == 0) ? null : args);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.InnerException ?? exception);
            }
        }
    }
}
