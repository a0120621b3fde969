// Stand-in for UnityEngine (host engine): Object/Component/GameObject/Transform/MonoBehaviour hierarchy with live-object registry and immediate Destroy. No rendering.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 2,
        DontUnloadUnusedAsset = 4,
        HideAndDontSave = HideInHierarchy | DontSave,
    }

    public class Object : Il2CppSystem.Object
    {
        // Live (not destroyed) objects in creation order; components join when attached.
        internal static readonly List<Object> s_live = new();

        private bool _destroyed;
        private string _name = "";

        public Object()
        {
            if (this is not Component) s_live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        /// <summary>
        /// The object is destroyed at once: it leaves s_live, compares equal to null and runs
        /// OnDestroyed before this returns; unlike Unity, which defers Destroy to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            s_live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        // Unity semantics: a destroyed object compares equal to null.
        public static bool operator ==(Object left, Object right) =>
            ReferenceEquals(left, right) || (left is null ? right._destroyed : right is null && left._destroyed);

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        // Calls a parameterless message method (any access) declared by the runtime type or its nearest base.
        internal static bool SendMessage(object target, string method)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info == null) continue;
                info.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return true;
            }
            return false;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            gameObject?.components.Remove(this);
            SendMessage(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr ptr)
        {
        }

        /// <summary>
        /// The routine is only queued in FrameLoop.s_coroutines, unlike Unity, which runs it up to
        /// its first yield before StartCoroutine returns.
        /// </summary>
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = this, Routine = routine };
            FrameLoop.s_coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => FrameLoop.s_coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal Il2CppSystem.Collections.IEnumerator Routine;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type.IsSubclassOf(typeof(MonoBehaviour)) && type.Assembly != typeof(GameObject).Assembly && !ClassInjector.IsRegistered(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in Il2Cpp");
            var pointerCtor = type.GetConstructor(new[] { typeof(IntPtr) });
            var ctor = pointerCtor ?? type.GetConstructor(Type.EmptyTypes)
                ?? throw new MissingMethodException(type.FullName, ".ctor");
            var args = pointerCtor != null ? new object[] { IntPtr.Zero } : null;
            return Attach((T)ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, args, null));
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored and every descendant is searched, unlike Unity, which skips
        /// inactive objects when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            SelfAndDescendants().SelectMany(go => go.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in transform.children)
                foreach (var go in child.gameObject.SelfAndDescendants())
                    yield return go;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            s_live.Add(component);
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var component in components.ToArray()) Destroy(component);
            transform.SetParent(null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get; private set; }

        /// <summary>
        /// World position is the parent's position plus localPosition, unlike Unity, which also
        /// applies the parent's rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        public Vector3 lossyScale
        {
            get
            {
                var own = localScale;
                if (parent is null) return own;
                var up = parent.lossyScale;
                return new Vector3(up.x * own.x, up.y * own.y, up.z * own.z);
            }
        }

        /// <summary>
        /// localPosition is kept, so the world position moves with the new parent; unlike Unity's
        /// SetParent, which keeps the world position by default.
        /// </summary>
        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Collider : Component
    {
    }

    public class Camera : Component
    {
        /// <summary>
        /// The first live Camera is returned, unlike Unity, which returns the first enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => s_live.OfType<Camera>().FirstOrDefault();
    }

    public enum SpriteDrawMode
    {
        Simple = 0,
        Sliced = 1,
        Tiled = 2,
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }

        public SpriteDrawMode drawMode { get; set; }
    }
}
