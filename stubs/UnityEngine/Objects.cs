// Stand-in for the Unity engine's object model: objects, game objects, components and coroutines,
// with only the members that the selfie module, its host example and its tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;

        public string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xIsNull = ReferenceEquals(x, null) || x.m_Destroyed;
            bool yIsNull = ReferenceEquals(y, null) || y.m_Destroyed;
            return (xIsNull || yIsNull) ? (xIsNull && yIsNull) : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return exists != null;
        }

        public override bool Equals(object other)
        {
            return this == (other as Object);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// The object is marked destroyed at once, so it compares equal to null right after this
        /// call; Unity delays the destruction until after the current update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        // Only active objects of the loaded scenes are found, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var gameObject in GameObject.s_All)
            {
                if (gameObject.activeInHierarchy)
                {
                    if (gameObject is T)
                    {
                        found.Add(gameObject as T);
                    }
                    foreach (var component in gameObject.m_Components)
                    {
                        if (component is T)
                        {
                            found.Add(component as T);
                        }
                    }
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal readonly Scene m_Scene;
        private bool m_ActiveSelf = true;

        // A new object joins the active scene.
        public GameObject(string name)
        {
            this.name = name;
            m_Scene = SceneManager.GetActiveScene();
            s_All.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_ActiveSelf && ((transform.parent == null) || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity would also send OnEnable or OnDisable to the
            // object's behaviours and, on deactivation, stop their coroutines.
            m_ActiveSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            m_Components.Add(component);
            // Awake is called at once even on an inactive object, and OnEnable is never called;
            // Unity calls Awake only once the object is active and follows it with OnEnable.
            EngineStandIn.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in m_Components)
            {
                if (component is T)
                {
                    return component as T;
                }
            }
            return null;
        }

        // Components of active objects only, as Unity's default.
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            CollectComponentsInChildren(found);
            return found.ToArray();
        }

        private void CollectComponentsInChildren<T>(List<T> found) where T : Component
        {
            if (activeInHierarchy)
            {
                foreach (var component in m_Components)
                {
                    if (component is T)
                    {
                        found.Add(component as T);
                    }
                }
                foreach (var child in transform.m_Children)
                {
                    child.gameObject.CollectComponentsInChildren(found);
                }
            }
        }

        // Calls the method of that name, private too, on every behaviour of this object: with the
        // value where it takes one parameter, without where it takes none.
        public void SendMessage(string methodName, object value)
        {
            foreach (var component in m_Components.ToArray())
            {
                if (component is MonoBehaviour)
                {
                    EngineStandIn.Call(component, methodName, value);
                }
            }
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            s_All.Remove(this);
            foreach (var child in transform.m_Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            transform.parent = null;
            // The components are only marked destroyed and get no OnDestroy call, which Unity
            // would send them.
            foreach (var component in m_Components)
            {
                component.m_Destroyed = true;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.m_Components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Transform m_Parent;

        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                if (m_Parent != null)
                {
                    m_Parent.m_Children.Remove(this);
                }
                m_Parent = value;
                if (value != null)
                {
                    value.m_Children.Add(this);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Coroutine.s_Running.Remove(routine);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    // Waits on unscaled time, as in Unity.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_WaitUntil;

        public WaitForSecondsRealtime(float time)
        {
            m_WaitUntil = Time.realtimeSinceStartup + time;
        }

        public override bool keepWaiting
        {
            get { return Time.realtimeSinceStartup < m_WaitUntil; }
        }
    }

    // Scene loads and unloads, and asset clean-ups, finish at the start of the next frame.
    public class AsyncOperation : YieldInstruction
    {
        internal static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();
        private readonly Action m_Work;

        internal AsyncOperation(Action work)
        {
            m_Work = work;
            s_Pending.Add(this);
        }

        public bool isDone { get; private set; }

        internal static void CompletePending()
        {
            foreach (var operation in s_Pending.ToArray())
            {
                s_Pending.Remove(operation);
                if (operation.m_Work != null)
                {
                    operation.m_Work();
                }
                operation.isDone = true;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();
        private readonly MonoBehaviour m_Owner;
        private readonly IEnumerator m_Routine;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        // A new coroutine runs to its first yield at once.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            s_Running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Resumes, once each, the coroutines that wait for this phase of the frame and are ready.
        internal static void Resume(bool endOfFrame)
        {
            foreach (var coroutine in s_Running.ToArray())
            {
                object current = coroutine.m_Routine.Current;
                if (((current is WaitForEndOfFrame) == endOfFrame) && s_Running.Contains(coroutine) && coroutine.IsReady(current))
                {
                    coroutine.Step();
                }
            }
        }

        private bool IsReady(object current)
        {
            if (current is CustomYieldInstruction)
            {
                return !((CustomYieldInstruction)current).keepWaiting;
            }
            if (current is AsyncOperation)
            {
                return ((AsyncOperation)current).isDone;
            }
            // Any other yielded value, a Coroutine included, resumes at the next matching phase;
            // Unity waits until a yielded coroutine has finished.
            return true;
        }

        private void Step()
        {
            bool running = false;
            try
            {
                // The routine stops early only when its owner is destroyed; Unity also stops it
                // when the owner's game object is deactivated.
                running = (m_Owner != null) && m_Routine.MoveNext();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
            }
            if (!running)
            {
                s_Running.Remove(this);
            }
        }
    }
}
