// Stand-in for the engine's object model (UnityEngine): objects, game objects, components, transforms,
// behaviour messages, cloning and the frame step that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equal to null here, unlike
        /// Unity, whose Equals treats a destroyed object as null the way == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj, float t = 0f) { if (!(obj is null)) Engine.DestroyLater(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!(obj is null)) obj.DestroyNow(); }
        /// <summary>
        /// The body is empty in this stub, unlike Unity, which moves the object to a scene that is
        /// kept when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void DestroyNow() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Cloner.Clone(original, null);
            Transform t = clone is GameObject g ? g.transform : clone is Component c ? c.transform : null;
            // Position and rotation are set only after the clone has been woken, so its Awake and
            // OnEnable see the original's placement, unlike Unity, where they already see the
            // given position and rotation.
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// No Awake or OnEnable message reaches the new instance in this stub, unlike Unity, which
        /// sends both to a ScriptableObject when it is created.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // A prefab (cloned by the modding API or given by the game's asset store) is dormant: it and
        // its children get no messages until they are instantiated.
        internal bool prefab;
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool Dormant => transform.root.gameObject.prefab;
        internal bool Live => activeInHierarchy && !Dormant;

        internal void SetActiveSilently(bool value) => active = value;
        public void SetActive(bool value)
        {
            if (active == value) return;
            if (!value) Engine.Deactivate(this);
            active = value;
            if (value) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is ParticleSystem) ParticleSystem.EnsureRenderer(this);
            if (component is MonoBehaviour behaviour && Live) Engine.Wake(behaviour);
            return component;
        }
        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Engine.components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (Transform child in node.children.ToArray()) Collect(child, includeInactive, found);
        }
        /// <summary>
        /// Inactive parents are searched too, unlike Unity, whose parameterless
        /// GetComponentInParent skips inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        /// <summary>
        /// Only a whole name is matched, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o.Live && o.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (Live) Engine.Deactivate(this);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray()) component.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed || this is Transform && !gameObject.destroyed) return;
            if (this is MonoBehaviour behaviour) Engine.Retire(behaviour);
            destroyed = true;
            gameObject.components.Remove(this);
            Engine.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && gameObject != null && gameObject.Live)
                {
                    if (value) Engine.Wake(behaviour); else Engine.Disable(behaviour);
                }
            }
        }
        internal void SetEnabledSilently(bool value) => isEnabled = value;
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnabled, started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentNode;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentNode; set => SetParent(value, true); }
        public Transform root => parentNode == null ? this : parentNode.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            bool wasLive = gameObject.Live;
            parentNode?.children.Remove(this);
            parentNode = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (!wasLive && gameObject.Live) Engine.Activate(gameObject);
        }

        public Vector3 lossyScale => parentNode == null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);
        public Vector3 position
        {
            get => parentNode == null ? localPosition : parentNode.TransformPoint(localPosition);
            set => localPosition = parentNode == null ? value : parentNode.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentNode == null ? localRotation : parentNode.rotation * localRotation;
            set => localRotation = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 TransformVector(Vector3 vector) => rotation * Vector3.Scale(lossyScale, vector);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.children.FirstOrDefault(c => c.name == part);
                if (node == null) return null;
            }
            return node;
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform node = this; node != null; node = node.parentNode) if (node == other) return true;
            return false;
        }
    }

    public static class Time
    {
        internal static bool inFixed;
        internal static float frameTime, frameDelta, fixedClock, unscaled;
        public static float time => inFixed ? fixedClock : frameTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        public static float fixedTime => fixedClock;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => unscaled;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// Both properties can be set in this stub, unlike Unity, where they are read-only and
        /// report the player's state.
        /// </summary>
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
    }

    public static class Debug
    {
        /// <summary>
        /// The message goes to standard output with no error level, unlike Unity, which records it
        /// in its log as an error.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary>The frame step that the host drives, and the scene's live objects.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<(Object target, float due)> destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float accumulator;
        public static event Action<float> FrameEnded;

        public static IEnumerable<T> Live<T>() => components.ToArray().Where(c => !c.destroyed && c.gameObject.Live).OfType<T>();

        /// <summary>Steps one frame of the given length: fixed updates, updates, late updates, then destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaled += deltaTime;
            float scaled = deltaTime * Time.timeScale;
            accumulator += scaled;
            // No cap limits the fixed steps of one frame, unlike Unity, which limits them through
            // Time.maximumDeltaTime; a 0.1 s frame at timeScale 1 and fixedDeltaTime 0.02 runs
            // five fixed steps, with the 1e-5 slack keeping float rounding from dropping the last
            // one.
            while (accumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                accumulator -= Time.fixedDeltaTime;
                Time.fixedClock += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { StartPending(); Broadcast("FixedUpdate"); } finally { Time.inFixed = false; }
                // What a fixed step destroyed is gone before the next one.
                DestroyDue();
            }
            Time.frameTime += scaled;
            Time.frameDelta = scaled;
            StartPending();
            Broadcast("Update");
            Broadcast("LateUpdate");
            DestroyDue();
            FrameEnded?.Invoke(deltaTime);
        }

        internal static void DestroyLater(Object target, float delay) => destroys.Add((target, Time.frameTime + delay));
        static void DestroyDue()
        {
            foreach (var entry in destroys.ToArray())
                if (entry.due <= Time.frameTime) { destroys.Remove(entry); entry.target.DestroyNow(); }
        }

        static IEnumerable<MonoBehaviour> Ordered() => components.OfType<MonoBehaviour>().ToArray()
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0);

        static void StartPending()
        {
            foreach (MonoBehaviour behaviour in Ordered())
                if (!behaviour.started && behaviour.awoken && behaviour.isActiveAndEnabled && !behaviour.destroyed)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in Ordered())
                if (behaviour.started && !behaviour.destroyed && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            // An exception thrown by a message is rethrown and ends the whole Step, unlike Unity,
            // which logs the exception and goes on calling the other behaviours.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException exception) { throw new Exception(type.Name + "." + message + ": " + exception.InnerException.Message, exception.InnerException); }
        }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
            if (!behaviour.destroyed && behaviour.enabled && !behaviour.onEnabled && behaviour.gameObject.Live)
            {
                behaviour.onEnabled = true;
                Send(behaviour, "OnEnable");
            }
        }

        internal static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.onEnabled) return;
            behaviour.onEnabled = false;
            Send(behaviour, "OnDisable");
        }

        internal static void Retire(MonoBehaviour behaviour)
        {
            Disable(behaviour);
            if (behaviour.awoken) Send(behaviour, "OnDestroy");
        }

        internal static void Activate(GameObject root)
        {
            if (!root.Live) return;
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>())
                if (behaviour.gameObject.Live) Wake(behaviour);
        }

        internal static void Deactivate(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>()) Disable(behaviour);
        }
    }

    /// <summary>Clones as the engine does: new component instances receiving public and [SerializeField] fields.</summary>
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject g) return CloneObject(g, parent, false);
            if (original is Component c)
            {
                GameObject copy = CloneObject(c.gameObject, parent, false);
                int index = c.gameObject.components.IndexOf(c);
                return copy.components[index];
            }
            var map = new Dictionary<Object, Object>();
            Object clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, map, !(original is ScriptableObject), 0);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        /// <summary>Clones a hierarchy; a prefab clone stays dormant.</summary>
        internal static GameObject CloneObject(GameObject original, Transform parent, bool prefab, string name = null)
        {
            var map = new Dictionary<Object, Object>();
            var holder = new GameObject("clone holder") { prefab = true };
            GameObject root = Build(original, holder.transform, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map, false, 0);
            root.name = name ?? original.name + "(Clone)";
            root.prefab = prefab;
            root.transform.SetParent(parent, false);
            holder.DestroyNow();
            if (!prefab) Engine.Activate(root);
            return root;
        }

        static GameObject Build(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            copy.SetActiveSilently(original.activeSelf);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                if (component is Behaviour b) ((Behaviour)clone).SetEnabledSilently(b.enabled);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.children) Build(child.gameObject, copy.transform, map);
            return copy;
        }

        static bool Serialized(FieldInfo field) =>
            !field.IsInitOnly && !field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField)));

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool all, int depth)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component)
                    && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(Fields))
                    if (all ? !typeof(Delegate).IsAssignableFrom(field.FieldType) : Serialized(field))
                        field.SetValue(to, CopyValue(field.GetValue(from), map, all, depth + 1));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool all, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object clone) ? clone : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate || depth > 10) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, all, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map, all, depth + 1));
                return copy;
            }
            if (type.IsValueType)
            {
                object copy = Activator.CreateInstance(type);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    field.SetValue(copy, CopyValue(field.GetValue(value), map, all, depth + 1));
                return copy;
            }
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return value;
            object instance = Activator.CreateInstance(type, true);
            CopyFields(value, instance, map, all, depth);
            return instance;
        }
    }
}
