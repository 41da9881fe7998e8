// Stand-in for Unity's object model and frame loop (the engine the game runs on): objects,
// GameObjects and components, MonoBehaviour messages and coroutines, Time, and FrameLoop, which
// runs one frame as the engine does and which the example calls once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        internal bool Destroyed;

        public string name { get; set; }

        public int GetInstanceID() { return _instanceId; }

        /// <summary>
        /// Destroys a GameObject with its children and components (OnDisable, then OnDestroy), or
        /// one component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            GameObject gameObject = obj as GameObject;
            if (gameObject == null)
            {
                ((Component)obj).DestroyComponent();
                return;
            }
            // Everything is torn down during the call, while Unity's Destroy waits until the end
            // of the current frame, so there the object stays usable for the rest of that frame.
            foreach (Transform child in gameObject.transform.Children.ToList())
                Destroy(child.gameObject);
            foreach (Component component in gameObject.Components.ToList())
                component.DestroyComponent();
            gameObject.transform.SetParent(null, false);
            gameObject.Destroyed = true;
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = (object)left == null || left.Destroyed;
            bool rightNull = (object)right == null || right.Destroyed;
            if (leftNull || rightNull) return leftNull && rightNull;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) { return !(left == right); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return _instanceId; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Any(x => typeof(Transform).IsAssignableFrom(x)) ? components.First(x => typeof(Transform).IsAssignableFrom(x)) : typeof(Transform));
            foreach (Type type in components.Where(x => !typeof(Transform).IsAssignableFrom(x)))
                AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable to the behaviours
        /// whose active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Creates the component; a MonoBehaviour gets Awake, then OnEnable when active.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            if (component is Transform transform)
                this.transform = transform;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                FrameLoop.Behaviours.Add(behaviour);
                // Awake is sent even when the object is inactive, while Unity holds Awake back
                // until the object is first activated.
                FrameLoop.Send(behaviour, "Awake");
                if (activeInHierarchy && behaviour.enabled) FrameLoop.Send(behaviour, "OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class { return Components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }

        internal virtual void DestroyComponent()
        {
            gameObject.Components.Remove(this);
            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        /// <summary>Runs the routine to its first yield now, and on from there in the frame loop.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Nothing checks that the object is active, while Unity refuses to start a coroutine
            // on an inactive object and logs an error.
            Coroutine coroutine = new Coroutine { Owner = this, Routine = routine };
            FrameLoop.Advance(coroutine);
            return coroutine;
        }

        internal override void DestroyComponent()
        {
            if (enabled && gameObject.activeInHierarchy) FrameLoop.Send(this, "OnDisable");
            FrameLoop.Send(this, "OnDestroy");
            FrameLoop.Behaviours.Remove(this);
            base.DestroyComponent();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get { return _parent; } }

        /// <summary>
        /// worldPositionStays is ignored here, while Unity uses it to decide whether the world
        /// position is kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = parent;
            if (parent != null) parent.Children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool AtEndOfFrame;
        internal int ResumeFrame;
    }

    public sealed class WaitForEndOfFrame { }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }
        /// <summary>
        /// The clock is read live here, so the value moves within a frame, while Unity's value
        /// stays fixed for the whole frame.
        /// </summary>
        public static float unscaledTime { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    /// <summary>
    /// One engine frame: Start before a behaviour's first Update, then Update, the coroutines
    /// waiting a frame, LateUpdate, OnGUI, and the coroutines waiting for the end of the frame.
    /// </summary>
    public static class FrameLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();

        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour.Started) continue;
                behaviour.Started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "Update");
            Resume(false);
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "LateUpdate");
            GUI.BeginFrame();
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "OnGUI");
            GUI.EndFrame();
            Resume(true);
            Input.EndFrame();
            Time.frameCount++;
        }

        private static List<MonoBehaviour> Live()
        {
            return Behaviours.Where(x => x != null && x.enabled && x.gameObject.activeInHierarchy).ToList();
        }

        private static void Resume(bool atEndOfFrame)
        {
            foreach (Coroutine coroutine in Coroutines.ToList())
            {
                if (coroutine.AtEndOfFrame != atEndOfFrame || coroutine.ResumeFrame > Time.frameCount) continue;
                Coroutines.Remove(coroutine);
                if (coroutine.Owner != null && coroutine.Owner.gameObject.activeInHierarchy) Advance(coroutine);
            }
        }

        internal static void Advance(Coroutine coroutine)
        {
            bool more;
            try { more = coroutine.Routine.MoveNext(); }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return;
            }
            if (!more) return;
            coroutine.AtEndOfFrame = coroutine.Routine.Current is WaitForEndOfFrame;
            coroutine.ResumeFrame = coroutine.AtEndOfFrame ? Time.frameCount : Time.frameCount + 1;
            Coroutines.Add(coroutine);
        }

        /// <summary>Calls the behaviour's message method, public or not, if it has one.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            string key = behaviour.GetType().FullName + "." + message;
            if (!Methods.TryGetValue(key, out MethodInfo method))
            {
                method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Methods[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { Console.Error.WriteLine(exception.InnerException); }
        }
    }
}
