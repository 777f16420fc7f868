// Stand-in for the Unity engine's components and textures. They only hold the values that are set;
// nothing is drawn, played or simulated.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; }
    }

    public class Texture : Object
    {
    }

    public class RenderTexture : Texture
    {
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
        public bool isFrontFacing { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        public WebCamTexture(string deviceName)
        {
            name = deviceName;
        }

        // The device's cameras: the back one, and the front one where the device profile has it.
        public static WebCamDevice[] devices
        {
            get
            {
                var devices = new List<WebCamDevice> { new WebCamDevice { name = "Back Camera" } };
                if (EngineStandIn.hasFrontCamera)
                {
                    devices.Add(new WebCamDevice { name = "Front Camera", isFrontFacing = true });
                }
                return devices.ToArray();
            }
        }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit copies nothing here, whereas Unity draws the source texture into the destination
        /// render texture.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }

    public class AudioSource : Behaviour
    {
        public float time { get; set; }
        public bool playOnAwake { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct Particle
        {
        }

        private Particle[] m_Particles = new Particle[0];

        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public int particleCount
        {
            get { return m_Particles.Length; }
        }

        public int GetParticles(Particle[] particles)
        {
            int count = System.Math.Min(particles.Length, m_Particles.Length);
            System.Array.Copy(m_Particles, particles, count);
            return count;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            m_Particles = particles.Take(size).ToArray();
        }

        public void Play()
        {
            isPlaying = true;
        }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    // The parameters are those that were set, and each layer is in the state it was cross-faded to
    // last; there are no transitions.
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();
        private readonly List<AnimatorStateInfo> m_Layers = new List<AnimatorStateInfo>();

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return m_Parameters.Select(parameter => new AnimatorControllerParameter
                {
                    name = parameter.Key,
                    type = (parameter.Value is bool) ? AnimatorControllerParameterType.Bool : (parameter.Value is int) ? AnimatorControllerParameterType.Int : AnimatorControllerParameterType.Float
                }).ToArray();
            }
        }

        public int layerCount
        {
            get { return m_Layers.Count; }
        }

        public bool GetBool(string name)
        {
            return (bool)m_Parameters[name];
        }

        public int GetInteger(string name)
        {
            return (int)m_Parameters[name];
        }

        public float GetFloat(string name)
        {
            return (float)m_Parameters[name];
        }

        public void SetBool(string name, bool value)
        {
            m_Parameters[name] = value;
        }

        public void SetInteger(string name, int value)
        {
            m_Parameters[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            m_Parameters[name] = value;
        }

        public bool IsInTransition(int layerIndex)
        {
            return false;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return m_Layers[layerIndex];
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo();
        }

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            // A layer of -1 becomes layer 0 here and the offset is clamped to at least 0; in Unity
            // a layer of -1 plays the first state with that hash.
            layer = System.Math.Max(layer, 0);
            while (m_Layers.Count <= layer)
            {
                m_Layers.Add(new AnimatorStateInfo());
            }
            m_Layers[layer] = new AnimatorStateInfo { shortNameHash = stateHashName, normalizedTime = System.Math.Max(normalizedTimeOffset, 0f) };
        }
    }
}
