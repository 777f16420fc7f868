// Stand-in for the Unity engine's settings, files and utilities. Settings only hold their values;
// the device's own come from EngineStandIn's profile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13
    }

    public static class Application
    {
        public static RuntimePlatform platform
        {
            get { return EngineStandIn.platform; }
        }

        // On Android the streaming assets sit inside the app's archive, and their path is a URL.
        public static string streamingAssetsPath
        {
            get { return (platform == RuntimePlatform.Android) ? "file://" + EngineStandIn.streamingAssetsFolder : EngineStandIn.streamingAssetsFolder; }
        }

        public static string persistentDataPath
        {
            get { return EngineStandIn.persistentDataPath; }
        }

        public static string unityVersion
        {
            // A fixed string in this stub, where Unity gives the version of the running player.
            get { return "2017.4.40f1"; }
        }

        public static int targetFrameRate { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType
        {
            get { return EngineStandIn.graphicsDeviceType; }
        }

        public static int systemMemorySize
        {
            get { return EngineStandIn.systemMemorySize; }
        }

        public static int processorCount
        {
            get { return EngineStandIn.processorCount; }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; }
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static FogMode fogMode { get; set; }
    }

    public enum BlendWeights
    {
        OneBone = 1,
        TwoBones = 2,
        FourBones = 4
    }

    public static class QualitySettings
    {
        public static BlendWeights blendWeights { get; set; }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return Math.Min(Math.Max(value, 0f), 1f);
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, s_Options);
        }
    }

    public static class Resources
    {
        // The assets of the game's Resources folders, by name, as the host registers them.
        internal static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        public static Object Load(string path)
        {
            Object asset;
            return s_Assets.TryGetValue(path, out asset) ? asset : null;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // The operation does nothing in this stub, whereas Unity's unloads the assets that
            // nothing references any more.
            return new AsyncOperation(null);
        }
    }

    // A stand-in bundle file lists the paths of its scenes, one a line.
    public sealed class AssetBundle : Object
    {
        private string[] m_ScenePaths;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return new AssetBundle { m_ScenePaths = File.ReadAllLines(path).Where(line => line.Trim().Length > 0).ToArray() };
        }

        public string[] GetAllScenePaths()
        {
            return m_ScenePaths;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // The argument is ignored here; in Unity, true also destroys the objects that were
            // loaded from the bundle.
            Destroy(this);
        }
    }

    public static class ScreenCapture
    {
        // A 1x1 transparent PNG: nothing is rendered here, so every capture is blank.
        private static readonly byte[] s_BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=");

        // A bare file name is written under persistentDataPath, as on a phone.
        public static void CaptureScreenshot(string filename)
        {
            // The file is written at once in this stub, whereas Unity writes it at the end of the
            // frame, so code there cannot read it back in the same frame.
            string path = Path.Combine(Application.persistentDataPath, filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, s_BlankPng);
        }
    }

    // Only local files can be read here, as streaming assets are on a phone; the read is done at once.
    public class WWW : CustomYieldInstruction
    {
        public WWW(string url)
        {
            string path = url.StartsWith("file://") ? url.Substring("file://".Length) : url;
            if (File.Exists(path))
            {
                bytes = File.ReadAllBytes(path);
            }
            else
            {
                error = "Couldn't open file " + path;
            }
        }

        public byte[] bytes { get; private set; }
        public string error { get; private set; }

        public string text
        {
            get { return (bytes == null) ? "" : Encoding.UTF8.GetString(bytes); }
        }

        public override bool keepWaiting
        {
            get { return false; }
        }
    }
}
