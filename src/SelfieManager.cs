using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TortaRix.Selfie.Settings;
using TortaRix.Selfie.Tools;

namespace TortaRix.Selfie.Integration
{
    public class WaitWhileUnloadingSelfieEffect : CustomYieldInstruction
    {
       
        /// <summary>
        /// This keeps a coroutine suspended until the static unloading flag clears, whichever
        /// manager set it.
        /// </summary>
        public override bool keepWaiting
        {
            get { return SelfieManager.isUnloading; }
        }
    }

    // SelfieManager is setup to be called via UnityMessage from the React Native Bridge.
    // This is the single point inside the Unity App for the Bridge to talk with the app
    // Message Format: { msg="MethodName", data = serialized data object }  
    public class SelfieManager : MonoBehaviour 
    {
        private static bool s_UnloadingEffect = false;

        private AssetBundle m_CurrentSelfieAssetBundle = null;
        private string m_CurrentSelfieSceneName = null;
        private FaceTracker m_CurrentFaceTracker = null;
        private Camera m_Camera = null;
        private bool m_IsSupported = false;
        private bool m_SelfieModeOpen = false;
        private bool m_SelfieModeClosing = false;
        private bool m_LoadingEffect = false;
        private string m_CustomManifestURL = null;
        private PropertyInfo m_PauseEngineAutomaticallyProperty = null;
        private MethodInfo m_ScreenCaptureMethod = null;

        [Serializable]
        struct DownloadedDependency
        {
            public string packagePath;
            public string manifestPath;
        }

        [Serializable]
        struct EffectDownload
        {
            public string url;
        }

        [Serializable]
        struct ScreenshotRequest
        {
            public string fileName;
        }


        private void Awake()
        {
            // Is selfie supported
            m_IsSupported = IsSupported();

            // Support is reported as soon as the component wakes, without waiting for a bridge
            // request.
            TortaRixGetSelfieModeSupport();
        }

        private string GetCustomManifestURL()
        {
            var settings = (SelfieSettings)Resources.Load("SelfieSettings");
            if ((settings != null) && !string.IsNullOrEmpty(settings.customManifestURL))
            {    
                return settings.customManifestURL;
            }
            return null;
        }

        private void GetDependenciesComplete(bool success)
        {
            if (success)
            { 
                SendSelfieModeSupported();
            }
            else
            {
                DependenciesNeeded();
            }
        }          

        private bool IsSupported()
        { 
            // Only Android and iOS are supported
            if (Application.platform == RuntimePlatform.Android)    
            {
                // On Android, Vulkan and other graphics APIs are rejected. Only OpenGL ES 2 and 3
                // devices with at least 1500 MB of memory and four cores reach the face tracker
                // check.
                if ((SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES3) || (SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLES2))
                {
                    // Require enough memory and at least four cores
                    if ((SystemInfo.systemMemorySize >= 1500) && (SystemInfo.processorCount >= 4))
                    {
                        return FaceTracker.isSupported;
                    }
                }                
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
               return FaceTracker.isSupported;
            }
            return false;
        }

        private bool IsSocialPausingEnabled()
        {
            const string socialCoreTypeName = "TortaRix.SocialCore";
            const string pauseEngineAutomaticallyIdentifier = "pauseEngineAutomatically";

            if (m_PauseEngineAutomaticallyProperty == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type socialCoreType = assembly.GetType(socialCoreTypeName);
                    if (socialCoreType != null)
                    {
                        m_PauseEngineAutomaticallyProperty = socialCoreType.GetProperty(pauseEngineAutomaticallyIdentifier); 
                        break;
                    }
                }
            }
            if (m_PauseEngineAutomaticallyProperty == null)
            {
                // If the social core type or property cannot be found, pausing defaults to
                // enabled.
                return true;
            }
            // The property is read as a static member, so null is passed as the target.
            return (bool)m_PauseEngineAutomaticallyProperty.GetValue(null, null);
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixOpenSelfieMode()
        {
            // React Native control messages handlers need to check supported state
            if (!m_IsSupported)
            {
                return; 
            }

            // Only enable pausing if social managed it
            SelfiePauseManager.enabled = IsSocialPausingEnabled();
            
            // Pause Game before scene load to avoid game logic
            SelfiePauseManager.PauseGame(gameObject);

            // Initialize the face tracker and register to listen for face detection 
            if (FaceTracker.instance != null)
            {
                m_CurrentFaceTracker = FaceTracker.instance;
                m_CurrentFaceTracker.Initialize();
                m_CurrentFaceTracker.OnFaceDetected.AddListener(FaceDetected);
            } 

            // Add the camera to the FaceTracker game object so it is cleaned up when the session is released
            if ((m_Camera == null) && (m_CurrentFaceTracker != null))
            {
                m_Camera = m_CurrentFaceTracker.gameObject.AddComponent<Camera>();
                // The depth puts this camera behind all others. The culling mask of 0 means it
                // draws only its grey clear colour; the image itself comes from WebCamRenderer.
                m_Camera.depth = -100;
                m_Camera.backgroundColor = new Color(0.2f,0.2f,0.2f,1.0f); 
                m_Camera.clearFlags = CameraClearFlags.SolidColor;
                m_Camera.cullingMask = 0;

                m_CurrentFaceTracker.gameObject.AddComponent<WebCamRenderer>();
            }

            m_SelfieModeOpen = true;

            SendReactMessage("selfieModeOpened", null);
        }

        private void TortaRixGetSelfieModeSupport()
        {
            if (m_IsSupported)
            {
                m_CustomManifestURL = GetCustomManifestURL();

                if (TrackerDependencies.ValidateDependencies())
                {
                    SendSelfieModeSupported();
                }
                else
                {   
                    // A "://" in the streaming assets path means the files sit inside a compressed
                    // archive, as on Android. They then have to be read asynchronously through a
                    // coroutine, and the result arrives in GetDependenciesComplete.
                    if (Application.streamingAssetsPath.Contains("://"))
                    {
                        StartCoroutine(TrackerDependencies.GetDependenciesFromStreamingAssets(GetDependenciesComplete));
                    }
                    else
                    {
                        if (!TrackerDependencies.GetDependenciesFromStreamingAssets())
                        {
                            DependenciesNeeded();
                        }
                        else
                        {
                            SendSelfieModeSupported();
                        }
                    }
                }
            }
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixSelfieDependencyDownloaded(string data)
        { 
            if (!string.IsNullOrEmpty(data))
            {
                DownloadedDependency downloadedDependency = JsonUtility.FromJson<DownloadedDependency>(data);
                if (!string.IsNullOrEmpty(downloadedDependency.packagePath) && !string.IsNullOrEmpty(downloadedDependency.manifestPath))
                {
                    if (TrackerDependencies.GetDependenciesFromPath(downloadedDependency.manifestPath, downloadedDependency.packagePath))
                    {
                        SendSelfieModeSupported();
                    }             
                } 
            }
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixLoadSelfieEffect(string data)
        {
            // Load requests are dropped while an unload or another load is running, and while
            // selfie mode closes. With a non-empty data string, an empty url means the current
            // effect should be unloaded.
            if (!m_IsSupported || !m_SelfieModeOpen || m_SelfieModeClosing || (m_CurrentFaceTracker == null) || s_UnloadingEffect || m_LoadingEffect)
            {
                return;
            }

            if (!string.IsNullOrEmpty(data))
            {
                var effectDownload = JsonUtility.FromJson<EffectDownload>(data);
                if (!string.IsNullOrEmpty(effectDownload.url))
                {
                    StartCoroutine(LoadSelfieEffect(effectDownload.url));
                }
                else
                {
                    UnloadSelfieEffect();
                }
            }
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixPauseSelfieMode()
        {
            // React Native control messages handlers need to check supported state
            if (!m_IsSupported || !m_SelfieModeOpen || (m_CurrentFaceTracker == null) || s_UnloadingEffect)
            {
                return; 
            }

            // If active...
            m_CurrentFaceTracker.paused = true;
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixResumeSelfieMode()
        {
            // React Native control messages handlers need to check supported state
            if (!m_IsSupported || !m_SelfieModeOpen || (m_CurrentFaceTracker == null) || s_UnloadingEffect)
            {
                return; 
            }

            // If active...
            m_CurrentFaceTracker.paused = false;
        }

        //
        // React Native Native Module Support
        // These methods are all invoked through message passing via the ReactNative bridge
        //
        private void TortaRixCloseSelfieMode()
        {
            // React Native control messages handlers need to check supported state
            if (!m_IsSupported)
            {
                return; 
            }

            // Dont' allow session close while currently closing            
            if(m_SelfieModeClosing)
            {
                return;
            }

            m_SelfieModeClosing = true;
 
            StartCoroutine(CloseSelfieMode());
        }

        //
        // Close selfie mode down completely 
        //
        IEnumerator CloseSelfieMode()
        {   
            // A load under way finishes first, so that its effect is unloaded below.
            while (m_LoadingEffect)
            {
                yield return null;
            }

            // First unload the effect
            UnloadSelfieEffect();

            // Wait while that is happening, or the next step might happen while the unload is still happneing
            yield return new WaitWhileUnloadingSelfieEffect();

            yield return new WaitForEndOfFrame();

            // Now shut down the resources
            if (m_CurrentFaceTracker != null)
            {
                m_CurrentFaceTracker.OnFaceDetected.RemoveListener(FaceDetected);

                // Releasing the tracker also disposes its game object, together with the camera
                // and WebCamRenderer added to it when selfie mode opened.
                FaceTracker.Release();

                m_CurrentFaceTracker = null;
            }

            // Clean up a few frames
            yield return null;
            yield return new WaitForEndOfFrame();

            // Resume the game 
            SelfiePauseManager.ResumeGame();

            // Give the scene a few frames to resume
            yield return null;
            yield return new WaitForEndOfFrame();

            // Clean up unused assets
            AsyncOperation op = Resources.UnloadUnusedAssets();
            while(!op.isDone)
            {
                yield return null;
            }

            yield return null;
            yield return new WaitForEndOfFrame();

            GC.Collect();
          
            // The open flag stays true until the very end. Load requests arriving during teardown
            // are rejected by the closing flag, pause and resume requests only by the unloading
            // flag or the missing tracker.
            m_SelfieModeOpen = false;
            m_SelfieModeClosing = false;

            SendReactMessage("selfieModeClosed", null);
        }

        //================================================================================
        // Tool Callbacks sending messages to React Application
        //================================================================================

        // Sent to the React Application that the tool is available on this platform to provide user feedback
        private void SendSelfieModeSupported()
        {  
            var dataObject = new Dictionary<string, string>
            { 
                { "unityVersion", GetUnityVersion() },
                { "selfieVersion", TrackerDependencies.GetVersion() }
            };
            if (!string.IsNullOrEmpty(m_CustomManifestURL))
            {
                dataObject.Add("customManifestURL", m_CustomManifestURL);
            }

            SendReactMessage("selfieModeSupported", dataObject);
        }

        //
        // This sends a response to the React Application after a failed attempt to load an
        // asset bundle and its scene. 
        //
        private void SendSelfieEffectLoadFailed(string error)
        {
            var dataObject = new Dictionary<string, string>
            { 
                { "error", error }
            }; 
            SendReactMessage("selfieEffectLoadFailed", dataObject);
        }

        private void TortaRixTakeScreenShot(string data)
        {
            var screenshotRequest = JsonUtility.FromJson<ScreenshotRequest>(data);

            // Putting the frame count in the name keeps two captures from separate frames from
            // writing to the same temporary file.
            string tmpFileName = "selfie-screenshot-" + Time.frameCount + ".png";
            string tmpPath = Path.Combine(Application.persistentDataPath, tmpFileName);

            // Only on iOS and Android does CaptureScreenshot take a bare file name and write it
            // under persistentDataPath. Elsewhere it needs the full path, so the file lands at
            // tmpPath on every platform.
            bool needsFullPath = (Application.platform != RuntimePlatform.IPhonePlayer) && (Application.platform != RuntimePlatform.Android);


            if (m_ScreenCaptureMethod == null)
            {
                try
                {
                    Type screenCaptureType = null;

                    try
                    {
                        // ScreenCapture is tried first and Application.CaptureScreenshot is the
                        // fallback. This keeps one build working across Unity versions where the
                        // method lives on different types. The lookup result is cached after the
                        // first call.
                        screenCaptureType = Type.GetType("UnityEngine.ScreenCapture, UnityEngine", true);
                    }
                    catch (Exception)
                    {
                    }

                    if (screenCaptureType == null)
                    {
                        screenCaptureType = typeof(Application);
                    }

                    m_ScreenCaptureMethod = screenCaptureType.GetMethod("CaptureScreenshot",  new Type[] { typeof(string)});
                }
                catch (Exception)
                {
                }
            }

            string pathToUse = needsFullPath ? tmpPath : tmpFileName ;
            m_ScreenCaptureMethod.Invoke(null, new object[] { pathToUse });

            StartCoroutine(TortaRixTakeScreenShotAsync(tmpPath, screenshotRequest.fileName));
        }

        private IEnumerator TortaRixTakeScreenShotAsync(string tmpFileWithPath, string fileName)
        {
            bool fileExists = false;

            // The capture is written asynchronously, so the file is polled for up to 31 frames (30
            // down to 0). If it never appears, no message is sent.
            int maxWaitFrames = 30;
            while (!fileExists && 0 <= maxWaitFrames)
            {
                fileExists = File.Exists(tmpFileWithPath);
                yield return null;
                maxWaitFrames--;
            }

            if (fileExists)
            {
                string screenshotPath ;
                if (!string.IsNullOrEmpty(fileName))
                {
                    // File.Move throws if the target already exists, so any old file at the
                    // requested name is removed first.
                    if (File.Exists(fileName))
                    {
                        File.Delete(fileName);
                    }
                    File.Move(tmpFileWithPath, fileName);                
                    screenshotPath = fileName;
                }
                else
                {
                    screenshotPath = tmpFileWithPath;
                }

                SendReactMessage("screenShotTaken", new Dictionary<string, string> { { "fileName", screenshotPath } });
            }
        }

        private IEnumerator LoadSelfieEffect(string url)
        { 
            if (string.IsNullOrEmpty(url))
            {
                SendSelfieEffectLoadFailed("Bad Url");
            }
            else
            {
                // Set before the first yield, so a second request in the same frame is dropped.
                m_LoadingEffect = true;

                // Unload current scene if one is loaded
                yield return new WaitForEndOfFrame();

                UnloadSelfieEffect();

                // The previous bundle must be fully released before loading the next one. Loading
                // an already loaded bundle fails, and two effect scenes would otherwise overlap.
                yield return new WaitWhileUnloadingSelfieEffect();

                yield return new WaitForEndOfFrame();

                // Load the asset bundle file
                AssetBundle assetBundle = AssetBundle.LoadFromFile(url.Replace("file://", ""));
                if (assetBundle == null)
                {
                    SendSelfieEffectLoadFailed("AssetBundle Load Failed");
                }
                else
                {
                    m_CurrentSelfieAssetBundle = assetBundle;
                                     
                    string sceneName = GetSceneName(assetBundle);                
                    if (sceneName != null)
                    {    
                        // Load additiviely 
                        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                        while(!op.isDone)
                        {
                            yield return null;
                        }               
                        yield return null;
                        Scene loadedScene = SceneManager.GetSceneByName(sceneName);
                        SceneManager.SetActiveScene(loadedScene);
                   
                        m_CurrentSelfieSceneName = sceneName;
                        
                        yield return null;

                        // After loaded, listen for animator triggers from content
                        AnimatorEvent.OnAnimatorEventTriggered.AddListener(AnimatorEventTriggered);
                                
                        SendReactMessage("selfieEffectLoaded", new Dictionary<string, string> { { "url", url }});
                    } 
                    else
                    {
                        // Error, unload the scene
                        UnloadSelfieEffect();

                        yield return new WaitWhileUnloadingSelfieEffect();

                        // ... and send failure to JS side
                        SendSelfieEffectLoadFailed("No Scene Found");
                    }
                }
                m_LoadingEffect = false;
            }
        }

        // 
        // Method to unload an asset bundle and it's scene object
        //   
        private void UnloadSelfieEffect()
        {
            // Repeat calls during an unload are ignored. The listener is removed synchronously so
            // content in the scene being unloaded cannot send animator events.
            if(s_UnloadingEffect)
            {
                return;
            }

            // Set a singleton bool to avoid other unloads while this unload is happening
            s_UnloadingEffect = true;

            // Clean up event listener
            AnimatorEvent.OnAnimatorEventTriggered.RemoveListener(AnimatorEventTriggered);

            StartCoroutine(UnloadSelfieEffectAsync());
        }

        // 
        // Method to unload an asset bundle and it's scene object a few frames later
        //   
        private IEnumerator UnloadSelfieEffectAsync()
        {
            // Every phase waits a frame plus end of frame so that objects from the effect scene
            // are not destroyed while the current frame is still rendering them. This deferral is
            // also why the unloading flag has to stay set for several frames.
            yield return null;
            yield return new WaitForEndOfFrame();

            // Unload current scene if one is loaded
            if (m_CurrentSelfieSceneName != null)
            {                       
                Type sceneManagerType = typeof(SceneManager);

                // Newer UnloadSceneAsync
                MethodInfo method = sceneManagerType.GetMethod("UnloadSceneAsync", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);

                if (method != null)
                {
                    AsyncOperation op = (AsyncOperation)method.Invoke(null,new object[]{ m_CurrentSelfieSceneName});  
                    while(!op.isDone)
                    {
                        yield return null;
                    }
                }
                else
                {
                    // Older UnloadScene
                    method = sceneManagerType.GetMethod("UnloadScene", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                    if (method != null)
                    {
                        method.Invoke(null,new object[]{ m_CurrentSelfieSceneName});  
                    }
                }

                // The scene name is cleared even when neither unload method is found. A later
                // unload then never retries the same name.
                m_CurrentSelfieSceneName = null;
            }

            yield return null;
            yield return new WaitForEndOfFrame();

            // Unload the current asset bundle
            if (m_CurrentSelfieAssetBundle != null)
            {
                // Unloading with true also destroys the objects loaded from the bundle. The scene
                // has to be gone before this runs, so nothing in it still references those assets.
                m_CurrentSelfieAssetBundle.Unload(true);
                m_CurrentSelfieAssetBundle = null;
            }

            yield return null;
            yield return new WaitForEndOfFrame();

            GC.Collect();

            // Can unload new asset bundle now
            s_UnloadingEffect = false;

            // An empty url tells the interface that no effect is loaded. This message is sent
            // after every unload, including the one that runs before each new effect loads.
            SendReactMessage("selfieEffectLoaded", new Dictionary<string, string> { { "url", "" }});
        }

        // Callback for when the face tracker detects or loses a face
        private void FaceDetected(bool detected)
        {
            // The flag is lowercased so the interface receives "true" or "false".
            SendReactMessage("faceDetected", new Dictionary<string, string> { { "detected", detected.ToString().ToLower() } });
        }

        private void AnimatorEventTriggered(string eventName)
        {
            SendReactMessage(eventName, null);
        }

        private void DependenciesNeeded()
        {
            var data = new Dictionary<string, string> 
            { 
                { "unityVersion",  GetUnityVersion()},
                { "selfieVersion", TrackerDependencies.GetVersion()}
            };
            SendReactMessage("selfieModeDependenciesNeeded", data);
        }

        //
        // Helps find the scene path (they are long) and trim it down to a scene name the unity load calls
        // expect.
        //
        private static string GetSceneName(AssetBundle assetBundle)
        {
            if (assetBundle != null)
            {
                string[] scenePaths = assetBundle.GetAllScenePaths();

                if (scenePaths != null && scenePaths.Length > 0)
                {
                    // Only the first scene in the bundle is used. For example,
                    // "Assets/Effects/Hat.unity" becomes "Hat", the name that LoadSceneAsync and
                    // GetSceneByName expect.
                    return Path.GetFileName(scenePaths[0]).Replace(".unity","");
                }
            }
            return null;
        }

        // 
        // ReactNative Messaging
        //
        private void SendReactMessage(string msg, Dictionary<string, string> data)
        {
            if (msg != null)
            {
                var requestObject = new Dictionary<string,object>();
                requestObject["msg"] = msg;
                requestObject["data"] = data;

                // The message is passed to a TortaRixSendMessage handler on this same game object,
                // which forwards it to the bridge. A null data entry is sent for messages that
                // have no payload.
                gameObject.SendMessage("TortaRixSendMessage", requestObject);
            }
        }

        public static bool isUnloading
        {
            get { return s_UnloadingEffect; }
        }

        private string GetUnityVersion ()
        {
            return Application.unityVersion; 
        }
    }
}
