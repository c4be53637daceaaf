// Stand-in for Unity's object model (UnityEngine.Object, GameObject, components), not the engine:
// objects live in a plain registry, and a destroyed object compares equal to null as in Unity.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Each Object joins a static live list when constructed and leaves it on destruction, and the
    /// equality operators treat a destroyed object as null. A GameObject owns its Transform and
    /// components, and the transform parent chain drives active state, component searches and scene
    /// names. Destroying a GameObject first destroys its children and components.
    /// </summary>
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        DontUnloadUnusedAsset = 32,
    }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new();

        private readonly int _id;
        private bool _destroyed;
        private string _name = "";

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        internal bool IsDestroyed => _destroyed;

        /// <summary>
        /// Destruction happens at once here, unlike Unity, which defers Destroy to the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            _destroyed = true;
            WasCollected = true;
            Live.Remove(this);
        }

        /// <summary>
        /// This flags any GameObject, unlike Unity, which applies DontDestroyOnLoad only to root
        /// objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            if (obj is GameObject go) go.DontDestroy = true;
            else if (obj is Component c) c.gameObject.DontDestroy = true;
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
            => new(Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray());

        // Host control: forget every object, as a fresh game would start.
        public static void DestroyAll()
        {
            foreach (var obj in Live.ToArray()) obj._destroyed = true;
            Live.Clear();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => _id;

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal bool DontDestroy { get; set; }

        // Host control: the scene a new object lands in.
        public static string ActiveSceneName { get; set; } = "";

        private readonly string _sceneName = ActiveSceneName;

        public SceneManagement.Scene scene
            => new(DontDestroy || (transform.root.gameObject.DontDestroy) ? "DontDestroyOnLoad" : transform.root.gameObject._sceneName);

        /// <summary>
        /// Only the flag changes here; Unity also calls the scripts' OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// This stub does not send Awake or OnEnable, which Unity does.
        /// </summary>
        public Component AddComponent(System.Type type)
        {
            var component = (Component)System.Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            _components.Add(component);
        }

        internal IEnumerable<Component> Components => _components;

        internal void RemoveComponent(Component component) => _components.Remove(component);

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault(c => c != null);

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
            => Descend(includeInactive).Select(go => go.GetComponent<T>()).FirstOrDefault(c => c != null);

        public T GetComponentInChildren<T>() where T : Component => GetComponentInChildren<T>(false);

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => new(Descend(includeInactive).SelectMany(go => go._components.OfType<T>()).Where(c => c != null).ToArray());

        internal IEnumerable<GameObject> Descend(bool includeInactive)
        {
            if (this == null || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var go in child.gameObject.Descend(includeInactive))
                    yield return go;
        }

        internal override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in _components.ToArray()) component.OnDestroyComponent();
            transform.SetParent(null);
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;

        public Transform transform => Owner?.transform;

        public override string name
        {
            get => Owner?.name ?? base.name;
            set
            {
                if (Owner is not null) Owner.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() where T : Component => Owner?.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component
            => Owner?.GetComponentInChildren<T>(includeInactive);

        internal void OnDestroyComponent() => base.OnDestroy();

        internal override void OnDestroy()
        {
            Owner?.RemoveComponent(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag; in Unity, setting it calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public Transform parent { get; private set; }

        public Transform root => parent is null ? this : parent.root;

        internal IReadOnlyList<Transform> Children => _children;

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        public Scene(string name) => this.name = name;

        public string name { get; }
    }
}
