// Stand-in for the game engine (UnityEngine): objects, game objects, components, transforms,
// MonoBehaviour messages and coroutines, and the stand-in player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine {
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object {
        private static int lastId;
        private readonly int id = Interlocked.Increment(ref lastId);
        internal bool destroyed, destroying;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        // Immediate in the stand-in: the object compares equal to null at once.
        public static void Destroy(Object obj) {
            if (!(obj is null) && !obj.destroying) {
                obj.destroying = true;
                obj.OnDestroyed();
                obj.destroyed = true;
            }
        }

        // Runs while the object is still alive (not yet equal to null), as OnDestroy sees it.
        internal virtual void OnDestroyed() { }

        /// <summary>
        /// This is an empty body in the stub, so nothing is marked. Unity keeps the target alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            Live.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity also sends OnEnable or OnDisable to the object's
        /// enabled behaviours when the active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) {
            Component component = Attach(componentType);
            if (component is MonoBehaviour behaviour) {
                MonoBehaviour.Live.Add(behaviour);
                // Only Awake is sent here. Unity also sends OnEnable at once and Start before the
                // component's first Update.
                behaviour.SendMessage("Awake");
            }
            return component;
        }

        // The previous owner is restored for a field initialiser that makes a GameObject.
        private Component Attach(Type type) {
            GameObject previous = Component.owner;
            Component.owner = this;
            try {
                var component = (Component)Activator.CreateInstance(type, true);
                components.Add(component);
                return component;
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            } finally {
                Component.owner = previous;
            }
        }

        public T GetComponent<T>() {
            foreach (Component c in components) {
                if (c is T found && c != null) return found;
            }
            return default;
        }

        internal override void OnDestroyed() {
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in components.ToArray()) Destroy(c);
            transform.SetParent(null, true);
            Live.Remove(this);
        }
    }

    public class Component : Object {
        [ThreadStatic] internal static GameObject owner;

        // AddComponent hands the owner over, so it is set before the subclass's constructor body.
        public Component() {
            gameObject = owner;
            owner = null;
        }

        public GameObject gameObject { get; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject == null ? default : gameObject.GetComponent<T>();

        internal override void OnDestroyed() => gameObject?.components.Remove(this);
    }

    public class Behaviour : Component {
        /// <summary>
        /// The value is always true because there is no setter. In Unity, enabled can be set, and a
        /// disabled behaviour stops getting Update and LateUpdate.
        /// </summary>
        public bool enabled { get; } = true;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls a parameterless message of any visibility, declared on this type or a base;
        // an exception is printed, as the engine logs it, and the loop goes on.
        internal void SendMessage(string message) {
            MethodInfo method;
            lock (Messages) {
                var key = (GetType(), message);
                if (!Messages.TryGetValue(key, out method)) {
                    for (Type t = GetType(); t != null && method == null; t = t.BaseType) {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    Messages[key] = method;
                }
            }
            try {
                method?.Invoke(this, null);
            } catch (TargetInvocationException e) {
                System.Console.Error.WriteLine($"Exception in {GetType().Name}.{message}: {e.InnerException}");
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) {
            var running = new StandInLoop.Routine { Owner = this, Frame = Time.frameCount };
            running.Stack.Push(routine);
            if (running.Step()) StandInLoop.Routines.Add(running);
            return new Coroutine();
        }

        internal override void OnDestroyed() {
            // Only OnDestroy is sent here. Unity sends OnDisable first to a behaviour that is
            // still enabled and active.
            SendMessage("OnDestroy");
            base.OnDestroyed();
            Live.Remove(this);
        }
    }

    public class Transform : Component {
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        // TRS of the world position, rotation and the product of the scales up the chain.
        public Matrix4x4 localToWorldMatrix {
            get {
                Vector3 s = localScale;
                for (Transform p = parent; p != null; p = p.parent) {
                    s = new Vector3(s.x * p.localScale.x, s.y * p.localScale.y, s.z * p.localScale.z);
                }
                return Matrix4x4.TRS(position, rotation, s);
            }
        }

        private Vector3 TransformPoint(Vector3 p) {
            Vector3 s = localScale;
            p = localPosition + localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            return parent == null ? p : parent.TransformPoint(p);
        }

        private Vector3 InverseTransformPoint(Vector3 p) {
            if (parent != null) p = parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays) {
            Vector3 p = position;
            Quaternion r = rotation;
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }
    }

    // Stand-in only: the host's player loop.
    public static class StandInLoop {
        internal sealed class Routine {
            public MonoBehaviour Owner;
            public int Frame;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();

            // Runs to the next yield; a yielded IEnumerator runs nested. False when finished.
            public bool Step() {
                try {
                    while (Stack.Count > 0) {
                        IEnumerator top = Stack.Peek();
                        if (!top.MoveNext()) {
                            Stack.Pop();
                        } else if (top.Current is IEnumerator inner) {
                            Stack.Push(inner);
                        } else {
                            // Any other yielded value, null included, resumes on the next frame.
                            // Unity would instead wait on yield instructions such as
                            // WaitForSeconds or WaitForEndOfFrame for their own time.
                            Frame = Time.frameCount;
                            return true;
                        }
                    }
                } catch (Exception e) {
                    System.Console.Error.WriteLine($"Exception in coroutine of {Owner.GetType().Name}: {e}");
                }
                return false;
            }
        }

        internal static readonly List<Routine> Routines = new List<Routine>();

        public static void RunFrame(float deltaSeconds = 1f / 30f) {
            Time.frameCount++;
            Time.unscaledTime += deltaSeconds;
            Time.deltaTime = Time.unscaledDeltaTime = deltaSeconds;
            Send("Update");
            foreach (Routine r in Routines.ToArray()) {
                if (r.Owner == null || !r.Owner.gameObject.activeInHierarchy) {
                    Routines.Remove(r);
                } else if (r.Frame < Time.frameCount && !r.Step()) {
                    Routines.Remove(r);
                }
            }
            Send("LateUpdate");
            foreach (Camera camera in Camera.Rendering()) Camera.RaisePreRender(camera);
        }

        private static void Send(string message) {
            foreach (MonoBehaviour b in MonoBehaviour.Live.ToArray()) {
                if (b != null && b.enabled && b.gameObject.activeInHierarchy) b.SendMessage(message);
            }
        }

        public static void Reset() {
            foreach (GameObject go in GameObject.Live.ToArray()) Object.Destroy(go);
            Camera.main = null;
            RenderSettings.Reset();
            Shader.ResetGlobals();
            RenderTexture.active = null;
            Routines.Clear();
            Time.frameCount = 0;
            Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
        }
    }
}
