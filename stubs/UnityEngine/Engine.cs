// Stand-in for Unity's player loop (UnityEngine): the lifecycle messages, found by name as Unity
// does, the copy behind Instantiate, delayed Destroy, Time, and the frame that the host steps
// (StandIn.Host), since here the host plays the engine's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        /// <summary>
        /// This is fixed at 0.02 and read-only, whereas Unity's fixedDeltaTime can be set (0.02 by
        /// default).
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    internal static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<(Object Target, float Due)> Doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static GameObject _prefabHolder;

        /// <summary>Prefabs live under this inactive object, so nothing on them wakes up.</summary>
        internal static Transform PrefabHolder
        {
            get
            {
                if (!_prefabHolder)
                {
                    _prefabHolder = new GameObject("Prefabs") { active = false };
                }
                return _prefabHolder.transform;
            }
        }

        /// <summary>A new object under the prefab holder.</summary>
        internal static GameObject NewPrefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(PrefabHolder, false);
            return go;
        }

        /// <summary>A child object, made before any component is added so none wakes early.</summary>
        internal static GameObject NewChild(GameObject parent, string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>Every component of type T on an active, living object.</summary>
        internal static IEnumerable<T> All<T>() =>
            Objects.Where(o => !o.destroyed && o.activeInHierarchy).SelectMany(o => o.GetComponents<T>()).ToList();

        internal static void Call(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                // The most derived declaration wins, private ones included, as Unity finds them.
                for (var t = component.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            try
            {
                // The return value is dropped, so a message written as an IEnumerator, such as a
                // coroutine Start, only creates its enumerator and its body never runs; Unity
                // would start it as a coroutine.
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        /// <summary>Awake, then OnEnable for an enabled behaviour.</summary>
        internal static void Wake(Component component)
        {
            if (component.awoken || component.destroyed)
            {
                return;
            }
            component.awoken = true;
            Call(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled && !component.destroyed)
            {
                Call(component, "OnEnable");
            }
        }

        internal static void Retire(Component component, bool wasActive)
        {
            if (component.awoken)
            {
                if (wasActive && component is Behaviour behaviour && behaviour.enabled)
                {
                    Call(component, "OnDisable");
                }
                Call(component, "OnDestroy");
            }
            component.destroyed = true;
        }

        private static IEnumerable<GameObject> Tree(GameObject root) =>
            new[] { root }.Concat(root.transform.children.ToArray().SelectMany(c => Tree(c.gameObject)));

        /// <summary>Runs the messages a change of activeInHierarchy brings.</summary>
        internal static void ActivationChanged(GameObject root, bool wasActive)
        {
            var isActive = root.activeInHierarchy;
            if (isActive == wasActive)
            {
                return;
            }
            foreach (var go in Tree(root).ToList())
            {
                foreach (var component in go.components.ToArray())
                {
                    if (isActive && go.activeInHierarchy)
                    {
                        if (!component.awoken)
                        {
                            Wake(component);
                        }
                        else if (component is Behaviour b && b.enabled)
                        {
                            Call(component, "OnEnable");
                        }
                    }
                    else if (!isActive && component.awoken && component is Behaviour b && b.enabled)
                    {
                        Call(component, "OnDisable");
                    }
                }
            }
        }

        /// <summary>
        /// Copies the hierarchy under the original, with every serialized (public) field of each
        /// component; references that lead inside the copied hierarchy point at the copies. The
        /// copy wakes up once placed, if it is active.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> place = null) where T : Object
        {
            var source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null)
            {
                throw new NotSupportedException("Instantiate copies game objects and components only.");
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component From, Component To)>();
            var root = CopyTree(source, map, pairs);
            foreach (var (from, to) in pairs)
            {
                // Only public fields are copied, while Unity also copies private fields marked
                // SerializeField. Remap hands back a plain class instance (not an engine object,
                // array, generic list or struct) unchanged, so the copy shares it, where Unity
                // would copy a serializable class by value.
                foreach (var field in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!field.IsInitOnly && !field.IsNotSerialized)
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
            if (parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays);
            }
            place?.Invoke(root.transform);
            if (root.activeInHierarchy)
            {
                foreach (var go in Tree(root).Where(g => g.activeInHierarchy).ToList())
                {
                    foreach (var component in go.components.ToArray())
                    {
                        Wake(component);
                    }
                }
            }
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { layer = source.layer, active = source.active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (var component in source.components.Where(x => !(x is Transform) && !x.destroyed))
            {
                var twin = (Component)Activator.CreateInstance(component.GetType());
                copy.Attach(twin);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)twin).CopyEnabled(behaviour);
                }
                map[component] = twin;
                pairs.Add((component, twin));
            }
            foreach (var child in source.transform.children)
            {
                CopyTree(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var twin) ? twin : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(Remap(item, map));
                    }
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
            {
                // A boxed struct is already a copy; its fields are remapped in place.
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(value, Remap(field.GetValue(value), map));
                }
            }
            return value;
        }

        internal static void DestroyLater(Object target, float delay)
        {
            if (target)
            {
                Doomed.Add((target, Time.time + Math.Max(0f, delay)));
            }
        }

        /// <summary>
        /// Each step runs exactly one FixedUpdate per Update, whereas Unity may run none or several
        /// fixed updates in a frame; deltaTime therefore always equals the fixed step here.
        /// </summary>
        internal static void Step()
        {
            Time.deltaTime = Time.fixedDeltaTime;
            Time.time += Time.fixedDeltaTime;
            Broadcast("FixedUpdate");
            Broadcast("Update");
            Broadcast("LateUpdate");
            foreach (var doomed in Doomed.Where(d => d.Due <= Time.time + 1e-4f).ToList())
            {
                Doomed.Remove(doomed);
                Object.DestroyImmediate(doomed.Target);
            }
        }

        private static IEnumerable<Component> Running() =>
            Objects.Where(o => !o.destroyed && o.activeInHierarchy).SelectMany(o => o.components)
                .Where(c => c.awoken && !c.destroyed && (!(c is Behaviour b) || b.enabled)).ToList();

        private static void Broadcast(string message)
        {
            // Start runs once, before the first update that reaches the component.
            foreach (var component in Running().Where(c => !c.started))
            {
                component.started = true;
                Call(component, "Start");
            }
            foreach (var component in Running())
            {
                if (!component.destroyed && component.gameObject.activeInHierarchy && (!(component is Behaviour b) || b.enabled))
                {
                    Call(component, message);
                }
            }
        }
    }
}

namespace StandIn
{
    /// <summary>What the host (example/, tests/) does in the engine's place.</summary>
    public static class Host
    {
        /// <summary>Advances time by one fixed step per count: FixedUpdate, Update, LateUpdate.</summary>
        public static void Step(int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                UnityEngine.Engine.Step();
            }
        }
    }
}
