// Stand-in for Unity's player loop. Stand-in-only entry points: Engine.Frame() runs one frame and
// Engine.RunUntil(...) runs frames until a condition holds; the host example and tests drive the
// game through them. Messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable,
// OnDestroy) are called by reflection like Unity does; an exception from a message, a coroutine
// step or an await continuation is logged and the frame goes on.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static bool creatingAssets;
        private static readonly FrameContext context = new FrameContext();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public const float FrameTime = 0.02f;
        public static int frameCount { get; private set; }

        /// <summary>Makes the calling thread the frame thread: await continuations come back to it.</summary>
        public static void Attach() => SynchronizationContext.SetSynchronizationContext(context);

        /// <summary>Creates a prefab asset: it and the objects created inside build get no messages
        /// and are not in the scene, until instantiated.</summary>
        public static GameObject Prefab(string name, Action<GameObject> build = null, params Type[] components)
        {
            bool outer = creatingAssets;
            creatingAssets = true;
            try
            {
                var go = new GameObject(name, components);
                build?.Invoke(go);
                return go;
            }
            finally
            {
                creatingAssets = outer;
            }
        }

        public static void Frame()
        {
            Attach();
            frameCount++;
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            Input.NextFrame();
            context.Run();
            AddressableAssets.Addressables.CompletePending();
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.isActiveAndEnabled && !b.started)
                {
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            }
            // Each frame runs FixedUpdate exactly once, just before Update, unlike Unity, where
            // the number of fixed steps in a frame depends on the elapsed time and can be zero or
            // several; here the frame time equals fixedDeltaTime, so the two rates stay equal.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour b in behaviours.ToArray())
                    if (b.started && b.isActiveAndEnabled) Call(b, message);
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done) Step(c);
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
            while (destroyQueue.Count > 0)
            {
                Object[] queued = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in queued) DestroyNow(o);
            }
        }

        /// <summary>Runs frames until the condition holds or the wall-clock bound passes (background
        /// work such as web requests needs real time); tells whether it holds.</summary>
        public static bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Frame();
                Thread.Sleep(1);
            }
            return true;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        internal static object Call(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static void Added(MonoBehaviour b)
        {
            if (b.gameObject.isAsset) return;
            behaviours.Add(b);
            Refresh(b);
        }

        /// <summary>Brings a behaviour's messages in line with its state: Awake once it is first
        /// active, OnEnable/OnDisable as it becomes enabled and active or stops being so.</summary>
        internal static void Refresh(MonoBehaviour b)
        {
            if (b.gameObject.isAsset || b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            bool on = active && b.enabled && !b.destroyed;
            if (on == b.onEnabled) return;
            b.onEnabled = on;
            Call(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActivationChanged(GameObject go)
        {
            if (!go.activeInHierarchy) coroutines.RemoveAll(c => !c.owner.gameObject.activeInHierarchy);
            foreach (Transform t in go.transform.SelfAndDescendants())
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    Refresh(b);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    DestroyNow(child.gameObject);
                foreach (Component c in Enumerable.Reverse(go.components.ToArray()))
                    DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                sceneObjects.Remove(go);
                go.destroyed = true;
                return;
            }
            if (o is MonoBehaviour b)
            {
                if (b.onEnabled)
                {
                    b.onEnabled = false;
                    Call(b, "OnDisable");
                }
                if (b.awoken) Call(b, "OnDestroy");
                behaviours.Remove(b);
                coroutines.RemoveAll(c => c.owner == b);
            }
            if (o is Component comp && !(o is Transform)) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }

        /// <summary>Unloads the scene: every scene object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in sceneObjects.Where(g => g.transform.parent == null && !g.persistent).ToArray())
                DestroyNow(go);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // The owner's state is not checked. Unity refuses to start a coroutine on an inactive
            // GameObject and logs an error, while this one starts at once and runs to its first
            // yield.
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        private static bool Ready(object waitingOn)
        {
            switch (waitingOn)
            {
                case AsyncOperation op: return op.isDone;
                case Coroutine other: return other.done;
                case float until: return Time.time >= until;
                default: return true;
            }
        }

        /// <summary>Runs a coroutine until it yields something to wait for; a yielded IEnumerator
        /// runs nested.</summary>
        private static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                if (c.waitingOn != null)
                {
                    if (!Ready(c.waitingOn)) return;
                    c.waitingOn = null;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!moved)
                {
                    c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.waitingOn = Time.time + wait.seconds;
                        return;
                    case object waitFor when waitFor is AsyncOperation || waitFor is Coroutine:
                        c.waitingOn = waitFor;
                        return;
                    default:
                        return;
                }
            }
            c.done = true;
        }

        internal static RectTransform ToRectTransform(GameObject go)
        {
            Transform old = go.transform;
            var rect = new RectTransform { go = go };
            rect.CopyPlacement(old);
            go.components[0] = rect;
            foreach (Transform child in old.children.ToArray()) child.SetParent(rect, false);
            if (old.parent is Transform p)
            {
                p.children[old.GetSiblingIndex()] = rect;
                rect._parent = p;
            }
            old.destroyed = true;
            return rect;
        }

        /// <summary>Instantiate: clones the hierarchy with field copies of every component;
        /// references to objects inside the cloned hierarchy point at their clones, and UnityEvents
        /// start without runtime listeners. Messages run once the whole clone exists.</summary>
        internal static GameObject Clone(GameObject original, Transform parent, (Vector3 position, Quaternion rotation)? placement)
        {
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(original, map);
            clone.name = original.name + "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform))
                    foreach (FieldInfo f in Fields(c.GetType()))
                        f.SetValue(c, Remap(f.GetValue(c), map));
            if (parent) clone.transform.SetParent(parent, false);
            if (placement is var (position, rotation))
            {
                clone.transform.position = position;
                clone.transform.rotation = rotation;
            }
            foreach (Transform t in clone.transform.SelfAndDescendants())
                foreach (MonoBehaviour b in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    Added(b);
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name);
            clone.SetActive(original.activeSelf);
            map[original] = clone;
            if (original.transform is RectTransform) ToRectTransform(clone);
            clone.transform.CopyPlacement(original.transform);
            map[original.transform] = clone.transform;
            foreach (Component c in original.components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(copy, f.GetValue(c));
                if (copy is Behaviour b) b._enabled = ((Behaviour)c)._enabled;
                clone.Attach(copy);
                map[c] = copy;
            }
            if (original.transform is RectTransform r)
                foreach (FieldInfo f in Fields(typeof(RectTransform))) f.SetValue(clone.transform, f.GetValue(r));
            foreach (Transform child in original.transform.children)
            {
                GameObject childClone = CloneTree(child.gameObject, map);
                childClone.transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // Private fields are copied too, whatever their attributes. Unity's Instantiate copies
            // only public fields and fields marked SerializeField, so a private runtime field
            // keeps its value in a clone here but starts at its default in Unity.
            for (Type t = type; t != typeof(Component) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && Serialized(f.FieldType)) yield return f;
        }

        /// <summary>What Unity serializes, and so copies: values, strings, structs, Unity objects,
        /// [Serializable] classes, UnityEvents, and arrays or lists of those. Other classes (a plain
        /// runtime object, a delegate, a dictionary) keep what the clone's constructor made.</summary>
        private static bool Serialized(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(Events.UnityEventBase).IsAssignableFrom(t)
            || (t.IsArray ? Serialized(t.GetElementType()) : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Serialized(t.GetGenericArguments()[0]) : t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t));

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out Object mapped):
                    return mapped;
                case Events.UnityEventBase e:
                    // The clone gets a new, empty event of the same type, so every listener is
                    // dropped. In Unity an instantiated object keeps the persistent listeners
                    // serialized in the original event and loses only the runtime ones.
                    return Activator.CreateInstance(e.GetType());
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                case System.Collections.IList list when value.GetType().IsGenericType:
                    var listCopy = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                default:
                    return value;
            }
        }

        /// <summary>The frame thread's SynchronizationContext: posted work runs during the next frame.</summary>
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            internal void Run()
            {
                for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--)
                {
                    try
                    {
                        work.Item1(work.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
