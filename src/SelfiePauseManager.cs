/*
 * Snapshots the running scene and freezes it, then brings it back as it was. PauseGame deactivates
 * every active root GameObject except one ignored root, first recording the state of its active
 * particle systems, animators and audio sources. It then forces global settings to fixed values:
 * fog off, a 30 fps target, two-bone blend weights and time scale 1. ResumeGame reactivates those
 * roots, reapplies the recorded state and restores the saved settings. It also fades the audio
 * listener back in through a coroutine hosted on a SelfieManager found in the scene. All state is
 * static, and s_Paused makes repeated PauseGame or ResumeGame calls do nothing until the other one
 * runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TortaRix.Selfie.Integration
{
    public class SelfiePauseManager
    {
        /// <summary>
        /// True from the start of PauseGame until the final step of ResumeGame.
        /// </summary>
        public static bool isPaused { get { return s_Paused; } }

        /// <summary>
        /// Read only by PauseGame. When false, no GameObjects are captured or deactivated, but fog,
        /// frame rate, blend weights and time scale are still switched.
        /// </summary>
        public static bool enabled = true;
        /// <summary>
        /// Like the next two flags, this is read at pause time. When false, that kind of component
        /// is not captured, its list stays null and resume leaves it alone.
        /// </summary>
        public static bool restoreParticleSystems = true;
        public static bool restoreAnimators = true;
        public static bool restoreAudioSources = true;
        /// <summary>
        /// Read when ResumeGame starts the fade, not at pause time.
        /// </summary>
        public static bool fadeInAudioListener = true;

        /// <summary>
        /// One entry per animator layer: the state to return to and how far into it the layer was.
        /// </summary>
        private struct AnimatorLayer
        {
            public int layerIndex;
            public int currentState;
            public float normalizedTime;
        }

        private struct AnimatorParameter
        {
            public AnimatorControllerParameterType type;
            public string name;
            /// <summary>
            /// Boxed bool, int or float, matching type. The unboxing casts in ResumeGameObjects
            /// depend on this pairing.
            /// </summary>
            public object value;
        }

        private struct PausedAnimator
        {
            public Animator animator;
            public List<AnimatorParameter> parameters;
            public List<AnimatorLayer> layers;
        }

        private struct PausedAudioSource
        {
            public AudioSource audioSource;
            public float time;
            public bool wasPlaying;
        }

        /// <summary>
        /// Any of the three lists may be null, either because its restore flag was off or, for
        /// audio sources, because none were found.
        /// </summary>
        private struct PausedGameObject
        {
            public GameObject gameObject;
            public List<PausedParticleSystem> particleSystems;
            public List<PausedAnimator> animators;
            public List<PausedAudioSource> audioSources;
        }

        private struct PausedParticleSystem
        {
            public ParticleSystem particleSystem;
            public bool wasPlaying;
            /// <summary>
            /// A copy of the live particles taken at pause time, written back with SetParticles on
            /// resume.
            /// </summary>
            public ParticleSystem.Particle[] particles;
            public float timePlayed;
        }

        private static bool         s_Paused = false;
        /// <summary>
        /// Captured at pause, because the active scene may change while paused. Resume switches
        /// back if it did.
        /// </summary>
        private static UnityEngine.SceneManagement.Scene s_ActiveScene;
        private static SelfieManager s_SelfieManager;
        /// <summary>
        /// Null when enabled was false at pause time, and again after ResumeGame.
        /// </summary>
        private static List<PausedGameObject> s_PausedGameObjects;

        /// <summary>
        /// These values are cached only when fog was on. s_FogEnabled then tells RestoreFog whether
        /// there is anything to reapply.
        /// </summary>
        private static bool         s_FogEnabled;
        private static Color        s_FogColor;
        private static float        s_FogDensity;
        private static float        s_FogStartDistance;
        private static float        s_FogEndDistance;
        private static FogMode      s_FogMode;

        /// <summary>
        /// Both durations are in real seconds, because the fade uses unscaled time.
        /// </summary>
        private static float        s_AudioListenerFadeInTime = 1f;
        /// <summary>
        /// The listener volume at the moment the fade starts. CancelAudioListenerFadeIn also jumps
        /// straight to it.
        /// </summary>
        private static float        s_AudioListenerTargetVolume;
        private static float        s_AudioListenerTimeBeforeFade = 0.5f;
        /// <summary>
        /// Non-null while a fade runs. This blocks a second fade and lets PauseGame cancel the
        /// current one.
        /// </summary>
        private static Coroutine    s_FadeInCoroutine = null;

        private static int          s_GameFPS = 0;
        private const  int          kSelfieFPS = 30;

        /// <summary>
        /// Quality settings cap skinning at two bone influences per vertex while paused; the game's
        /// own value is kept in s_GameBlendWeights.
        /// </summary>
        private const  BlendWeights kSelfieBlendWeights = BlendWeights.TwoBones;
        private static BlendWeights s_GameBlendWeights;

        private static float        s_GameTimeScale;

        /// <summary>
        /// Looked up lazily with a full scene search and then cached. The search runs again
        /// whenever the cached reference compares equal to null, which in Unity includes a
        /// destroyed object.
        /// </summary>
        private static SelfieManager Manager
        {
            get
            {
                if(s_SelfieManager == null)
                {
                    s_SelfieManager = GameObject.FindObjectOfType<SelfieManager>();
                }

                return s_SelfieManager;
            }
        }

        /// <summary>
        /// Only a root object can be kept running: a child passed as ignoredGameObject does not
        /// match any root, so its root is still deactivated.
        /// </summary>
        public static void PauseGame(GameObject ignoredGameObject)
        {
            if(s_Paused)
                return;

            s_Paused = true;

            // Stops a fade left over from an earlier resume and restores full volume. Otherwise
            // the next resume would take a half-faded volume as its target.
            CancelAudioListenerFadeIn();

            s_ActiveScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();

            if(enabled)
            {
                var rootGameObjects = GetAllActiveRootGameObjects(ignoredGameObject);
                s_PausedGameObjects = PauseGameObjects(rootGameObjects);
            }

            // These run even when enabled is false. Each one saves the game's value before
            // overriding it.
            DisableFog();
            UseSelfieFPS();
            UseSelfieBlendWeights();
            UseSelfieTimeScale();
        }

        /// <summary>
        /// The fade starts first, so the listener is already at zero when the reactivated audio
        /// sources begin playing.
        /// </summary>
        public static void ResumeGame()
        {
            if(!s_Paused)
                return;

            FadeInAudioListener();

            ResumeGameObjects(s_PausedGameObjects);
            s_PausedGameObjects = null;

            // Restoring the scene captured at pause undoes any change of active scene made while
            // the game was paused.
            if(UnityEngine.SceneManagement.SceneManager.GetActiveScene() != s_ActiveScene)
            {
                UnityEngine.SceneManagement.SceneManager.SetActiveScene(s_ActiveScene);
            }

            RestoreFog();
            RestoreGameFPS();
            RestoreGameBlendWeights();
            RestoreGameTimeScale();

            // Cleared last, so isPaused stays true until every setting has been restored.
            s_Paused = false;
        }

        /// <summary>
        /// Roots are objects with no parent. The ignored object is excluded by reference, so only
        /// an exact root match is skipped.
        /// </summary>
        private static List<GameObject> GetAllActiveRootGameObjects(GameObject ignoredGameObject)
        {
            var gameObjects = GameObject.FindObjectsOfType<GameObject>();
            var rootGameObjects = new List<GameObject>();
            foreach(var gameObject in gameObjects)
            {
                if(gameObject.transform.parent == null && gameObject.activeSelf && gameObject != ignoredGameObject)
                {
                    rootGameObjects.Add(gameObject);
                }
            }

            return rootGameObjects;
        }

        /// <summary>
        /// Each root's components are captured before SetActive(false). After deactivation, the
        /// activeInHierarchy filters below would reject every component.
        /// </summary>
        private static List<PausedGameObject> PauseGameObjects(List<GameObject> rootGameObjects)
        {
            // Null input gives a null result, which ResumeGameObjects accepts.
            List<PausedGameObject> pausedGameObjects = null;
            if(rootGameObjects != null)
            {
                pausedGameObjects = new List<PausedGameObject>();
                foreach(var rootGameObject in rootGameObjects)
                {
                    if(rootGameObject.activeSelf)
                    {
                        var pausedGameObject = new PausedGameObject();
                        pausedGameObject.gameObject = rootGameObject;

                        if(restoreParticleSystems)
                        {
                            var particleSystems = rootGameObject.GetComponentsInChildren<ParticleSystem>();
                            pausedGameObject.particleSystems = new List<PausedParticleSystem>();
                            foreach(var particleSystem in particleSystems)
                            {
                                // Systems under an inactive parent fail activeInHierarchy. They
                                // are not recorded and are left as they are on resume.
                                if(particleSystem.gameObject.activeSelf && particleSystem.gameObject.activeInHierarchy)
                                {
                                    var pausedParticleSystem    = new PausedParticleSystem();
                                    pausedParticleSystem.particleSystem = particleSystem;
                                    pausedParticleSystem.wasPlaying     = particleSystem.isPlaying;
                                    pausedParticleSystem.timePlayed     = particleSystem.time;
                                    // The array is sized to the current count, so GetParticles
                                    // copies every live particle. For example, 40 alive gives a
                                    // 40-element array, and resume restores those 40.
                                    pausedParticleSystem.particles      = new ParticleSystem.Particle[particleSystem.particleCount];
                                    particleSystem.GetParticles(pausedParticleSystem.particles);

                                    pausedGameObject.particleSystems.Add(pausedParticleSystem);
                                }
                            }
                        }

                        if(restoreAnimators)
                        {
                            var animators = rootGameObject.GetComponentsInChildren<Animator>();
                            pausedGameObject.animators = new List<PausedAnimator>();
                            foreach(var animator in animators)
                            {
                                if(animator.gameObject.activeSelf && animator.gameObject.activeInHierarchy && animator.enabled)
                                {
                                    var pausedAnimator = new PausedAnimator();
                                    pausedAnimator.animator = animator;
                                    // Trigger parameters are not recorded, so a trigger pending at
                                    // pause time is not set again on resume.
                                    if(animator.parameters != null && animator.parameters.Length > 0)
                                    {
                                        pausedAnimator.parameters = new List<AnimatorParameter>();
                                        foreach(var inParam in animator.parameters)
                                        {
                                            if(inParam.type != AnimatorControllerParameterType.Trigger)
                                            {
                                                var outParam    = new AnimatorParameter();
                                                outParam.name   = inParam.name;
                                                outParam.type   = inParam.type;

                                                switch(inParam.type)
                                                {
                                                    case AnimatorControllerParameterType.Bool:      outParam.value = animator.GetBool(outParam.name);  break;
                                                    case AnimatorControllerParameterType.Int:       outParam.value = animator.GetInteger(outParam.name); break;
                                                    case AnimatorControllerParameterType.Float:     outParam.value = animator.GetFloat(outParam.name); break;
                                                }
                                                pausedAnimator.parameters.Add(outParam);
                                            }
                                        }
                                    }

                                    // Layers are recorded even when the animator has no
                                    // parameters, so a controller without parameters still gets
                                    // its states restored.
                                    var layerCount = animator.layerCount;
                                    if(layerCount > 0)
                                    {
                                        pausedAnimator.layers = new List<AnimatorLayer>();
                                        for(int layerIndex = 0; layerIndex < layerCount; ++layerIndex)
                                        {
                                            // During a transition, the destination state is
                                            // recorded. For example, in a blend from A to B with B
                                            // at 0.2, resume snaps straight to B at 0.2 and the
                                            // blend is lost.
                                            AnimatorStateInfo stateInfo = animator.IsInTransition(layerIndex) ? animator.GetNextAnimatorStateInfo(layerIndex) : animator.GetCurrentAnimatorStateInfo(layerIndex);

                                            var layer = new AnimatorLayer();
                                            layer.currentState  = stateInfo.shortNameHash;
                                            layer.layerIndex    = layerIndex;
                                            layer.normalizedTime= stateInfo.normalizedTime;
                                            pausedAnimator.layers.Add(layer);
                                        }
                                    }

                                    pausedGameObject.animators.Add(pausedAnimator);
                                }
                            }
                        }

                        if(restoreAudioSources)
                        {
                            var audioSources = rootGameObject.GetComponentsInChildren<AudioSource>();
                            // Unlike the particle and animator lists, this list stays null when
                            // the hierarchy has no audio sources.
                            if(audioSources != null && audioSources.Length > 0)
                            {
                                pausedGameObject.audioSources = new List<PausedAudioSource>();
                                foreach(var audioSource in audioSources)
                                {
                                    if(audioSource.gameObject.activeSelf && audioSource.gameObject.activeInHierarchy && audioSource.enabled)
                                    {
                                        var pausedAudioSource = new PausedAudioSource();
                                        pausedAudioSource.audioSource   = audioSource;
                                        pausedAudioSource.time          = audioSource.time;
                                        pausedAudioSource.wasPlaying    = audioSource.isPlaying;

                                        pausedGameObject.audioSources.Add(pausedAudioSource);
                                    }
                                }
                            }
                        }

                        // Deactivating the root stops everything beneath it, whether captured or
                        // not.
                        pausedGameObject.gameObject.SetActive(false);
                        pausedGameObjects.Add(pausedGameObject);
                    }
                }
            }

            return pausedGameObjects;
        }

        /// <summary>
        /// Each root is reactivated first, and the recorded state is then written over whatever
        /// activation started. Roots are handled in the order they were paused.
        /// </summary>
        private static void ResumeGameObjects(List<PausedGameObject> pausedGameObjects)
        {
            if(pausedGameObjects != null)
            {
                foreach(var pausedGameObject in pausedGameObjects)
                {
                    pausedGameObject.gameObject.SetActive(true);

                    if(pausedGameObject.particleSystems != null)
                    {
                        foreach(var pausedParticleSystem in pausedGameObject.particleSystems)
                        {
                            // Playback time and particles are restored before Play, so a system
                            // that was playing continues from its snapshot rather than restarting.
                            pausedParticleSystem.particleSystem.time = pausedParticleSystem.timePlayed;
                            pausedParticleSystem.particleSystem.SetParticles(pausedParticleSystem.particles, pausedParticleSystem.particles.Length);
                            if(pausedParticleSystem.wasPlaying)
                            {
                                pausedParticleSystem.particleSystem.Play();
                            }
                        }

                        // Emptying the lists lets the snapshot be collected. ResumeGame then drops
                        // the outer list itself.
                        pausedGameObject.particleSystems.Clear();
                    }

                    if(pausedGameObject.animators != null)
                    {
                        foreach(var pausedAnimator in pausedGameObject.animators)
                        {
                            if(pausedAnimator.parameters != null)
                            {
                                foreach(var parameter in pausedAnimator.parameters)
                                {
                                    switch(parameter.type)
                                    {
                                        // The casts rely on each value having been boxed from the
                                        // getter that matches its type.
                                        case AnimatorControllerParameterType.Bool:      pausedAnimator.animator.SetBool(parameter.name, (bool)parameter.value);  break;
                                        case AnimatorControllerParameterType.Int:       pausedAnimator.animator.SetInteger(parameter.name, (int)parameter.value); break;
                                        case AnimatorControllerParameterType.Float:     pausedAnimator.animator.SetFloat(parameter.name, (float)parameter.value); break;
                                    }
                                }
                            }

                            if(pausedAnimator.layers != null)
                            {
                                foreach(var layer in pausedAnimator.layers)
                                {
                                    // A zero-length CrossFade snaps each layer straight to its
                                    // recorded state at the recorded normalized time.
                                    pausedAnimator.animator.CrossFade(layer.currentState, 0f, layer.layerIndex, layer.normalizedTime);
                                }
                            }
                        }

                        pausedGameObject.animators.Clear();
                    }

                    if(pausedGameObject.audioSources != null)
                    {
                        foreach(var pausedAudioSource in pausedGameObject.audioSources)
                        {
                            pausedAudioSource.audioSource.time = pausedAudioSource.time;
                            // Play resumes from the restored time. A source that was stopped but
                            // has playOnAwake set would have been started by reactivation, so it
                            // is stopped again.
                            if(pausedAudioSource.wasPlaying)
                            {
                                pausedAudioSource.audioSource.Play();
                            }
                            else if(pausedAudioSource.audioSource.playOnAwake)
                            {
                                pausedAudioSource.audioSource.Stop();
                            }
                        }

                        pausedGameObject.audioSources.Clear();
                    }
                }

                pausedGameObjects = null;
            }
        }

        /// <summary>
        /// Fog settings are saved only when fog is on. With fog off nothing is cached, and
        /// RestoreFog does nothing.
        /// </summary>
        private static void DisableFog()
        {
            s_FogEnabled = RenderSettings.fog;
            if(s_FogEnabled)
            {
                s_FogColor      = RenderSettings.fogColor;
                s_FogDensity    = RenderSettings.fogDensity;
                s_FogStartDistance = RenderSettings.fogStartDistance;
                s_FogEndDistance= RenderSettings.fogEndDistance;
                s_FogMode       = RenderSettings.fogMode;

                RenderSettings.fog = false;
            }
        }

        private static void RestoreFog()
        {
            if(s_FogEnabled)
            {
                RenderSettings.fogColor     = s_FogColor;
                RenderSettings.fogDensity   = s_FogDensity;
                RenderSettings.fogStartDistance = s_FogStartDistance;
                RenderSettings.fogEndDistance = s_FogEndDistance;
                RenderSettings.fogMode      = s_FogMode;

                RenderSettings.fog = true;
            }
        }

        /// <summary>
        /// Does nothing when no fade is running. If the SelfieManager is gone, the coroutine cannot
        /// be stopped, but the volume is still set and the handle cleared.
        /// </summary>
        private static void CancelAudioListenerFadeIn()
        {
            if(s_FadeInCoroutine != null)
            {
                if(Manager != null)
                {
                    Manager.StopCoroutine(s_FadeInCoroutine);
                }
                AudioListener.volume = s_AudioListenerTargetVolume;
                s_FadeInCoroutine = null;
            }
        }

        /// <summary>
        /// Does nothing when the flag is off, a fade is already running, or no SelfieManager is
        /// found. In that case the listener volume is left unchanged.
        /// </summary>
        private static void FadeInAudioListener()
        {
            if(fadeInAudioListener && s_FadeInCoroutine == null)
            {
                if(Manager != null)
                {
                    s_AudioListenerTargetVolume = AudioListener.volume;
                    AudioListener.volume        = 0f;
                    s_FadeInCoroutine = Manager.StartCoroutine(FadeInAudioListener(s_AudioListenerTargetVolume, s_AudioListenerFadeInTime));
                }
            }
        }

        /// <summary>
        /// Raises the listener volume linearly from zero to dstVolume over fadeInTime real seconds,
        /// and clears s_FadeInCoroutine when it finishes or gives up.
        /// </summary>
        private static System.Collections.IEnumerator FadeInAudioListener(float dstVolume, float fadeInTime)
        {
            // A short delay before the fade keeps the first frames after resume silent. It waits on
            // unscaled time too, as the restored game time scale may be zero.
            yield return new WaitForSecondsRealtime(s_AudioListenerTimeBeforeFade);

            // Holds the volume this coroutine last set. If the listener volume differs, other code
            // has changed it, and the fade stops and keeps that value.
            float previousVolume = 0f;
            for(float t=0f; t<fadeInTime; t+=Time.unscaledDeltaTime)
            {
                if(AudioListener.volume != previousVolume)
                {
                    s_FadeInCoroutine = null;
                    yield break;
                }

                // For example, with fadeInTime 1 and dstVolume 0.8, at t = 0.25 the volume is 0.25
                // × 0.8 = 0.2.
                float newVolume = Mathf.Clamp01(t / fadeInTime) * dstVolume;
                AudioListener.volume = newVolume;
                previousVolume = newVolume;
                yield return null;
            }
            // The loop ends before t reaches fadeInTime, so the exact target is set here.
            AudioListener.volume = dstVolume;
            s_FadeInCoroutine = null;
        }

        /// <summary>
        /// The game's frame rate target is saved unconditionally, so RestoreGameFPS always has a
        /// value from the latest pause.
        /// </summary>
        private static void UseSelfieFPS()
        {
            s_GameFPS = Application.targetFrameRate;
            if(Application.targetFrameRate != kSelfieFPS)
            {
                Application.targetFrameRate = kSelfieFPS;
            }
        }

        private static void RestoreGameFPS()
        {
            if(Application.targetFrameRate != s_GameFPS)
            {
                Application.targetFrameRate = s_GameFPS;
            }
        }

        /// <summary>
        /// As with the frame rate, the game's value is saved before being replaced with the fixed
        /// selfie value.
        /// </summary>
        private static void UseSelfieBlendWeights()
        {
            s_GameBlendWeights = QualitySettings.blendWeights;
            if(QualitySettings.blendWeights != kSelfieBlendWeights)
            {
                QualitySettings.blendWeights = kSelfieBlendWeights;
            }
        }

        private static void RestoreGameBlendWeights()
        {
            if(QualitySettings.blendWeights != s_GameBlendWeights)
            {
                QualitySettings.blendWeights = s_GameBlendWeights;
            }
        }

        /// <summary>
        /// The game's time scale is saved and forced to 1 while paused. For example, a game running
        /// at 0 runs at 1 during the pause and goes back to 0 on resume.
        /// </summary>
        private static void UseSelfieTimeScale()
        {
            s_GameTimeScale = Time.timeScale;
            if(s_GameTimeScale != 1f)
            {
                Time.timeScale = 1f;
            }
        }

        private static void RestoreGameTimeScale()
        {
            if(Time.timeScale != s_GameTimeScale)
            {
                Time.timeScale = s_GameTimeScale;
            }
        }
    }
}
