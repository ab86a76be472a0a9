// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour):
// object life as the plug-in relies on it. AddComponent on an active object runs Awake at once;
// an inactive object wakes when it is activated. Destroy runs OnDestroy and takes the children
// with it; a destroyed object compares equal to null and is false as a bool. Instantiate copies
// a hierarchy and points the copy's references to its own objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        private bool destroyed;

        private string objectName;

        // A component's name is its GameObject's.
        public string name
        {
            get => this is Component component && component.gameObject is GameObject owner ? owner.name : objectName;
            set
            {
                if (this is Component component && component.gameObject is GameObject owner)
                {
                    owner.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        internal virtual bool IsDestroyed => destroyed;

        public int GetInstanceID() => instanceId;

        public static implicit operator bool(Object value) => !IsNull(value);

        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = IsNull(left);
            bool rightNull = IsNull(right);
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => other is Object value ? this == value : other == null && IsNull(this);

        public override int GetHashCode() => instanceId;

        public override string ToString() => name;

        /// <summary>
        /// Destruction here happens at once, with OnDestroy and the children, so the object
        /// compares equal to null right after this call. Unity defers Object.Destroy until after
        /// the current frame's update.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (IsNull(target))
            {
                return;
            }

            switch (target)
            {
                case GameObject gameObject:
                    gameObject.DestroyHierarchy();
                    break;
                case Transform:
                    throw new InvalidOperationException("A Transform is destroyed with its GameObject.");
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviour.SendDestroy();
                    }

                    component.MarkDestroyed();
                    break;
                default:
                    target.MarkDestroyed();
                    break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Any other Object throws here. Unity can instantiate any Object, for example a
            // ScriptableObject.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneInto(map, parent);
            foreach (Object made in map.Values)
            {
                if (made is Component component && component is not Transform)
                {
                    Remap(component, map);
                }
            }

            copy.name = source.name + "(Clone)";
            copy.WakeIfActive();
            return (T)map[original];
        }

        internal void MarkDestroyed() => destroyed = true;

        internal void NewIdentity()
        {
            instanceId = ++nextInstanceId;
            destroyed = false;
        }

        internal static bool IsNull(Object value) => ReferenceEquals(value, null) || value.IsDestroyed;

        // References from the copy into the original hierarchy are pointed at the copy's objects.
        private static void Remap(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object replacement))
                    {
                        field.SetValue(component, replacement);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        private bool prefabAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(Transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private Transform Transform { get; }

        public Transform transform => Transform;
        public int layer { get; set; }
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !prefabAsset && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // Host side: makes this object a prefab asset. It and its children stay out of the scene (no
        // Awake, no frame messages), and Instantiate makes live copies of it.
        public GameObject MarkAsPrefab()
        {
            prefabAsset = true;
            return this;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Only Awake is sent here, with no OnEnable. Unity also calls OnEnable on an enabled
            // behaviour added to an active object.
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                behaviour.SendAwake();
            }

            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(component => type.IsInstanceOfType(component));

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent, and deactivating sends nothing at all. Unity calls
            // OnDisable and OnEnable when the active state changes.
            selfActive = value;
            if (value)
            {
                WakeIfActive();
            }
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        internal void WakeIfActive()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.SendAwake();
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.WakeIfActive();
            }
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                behaviour.SendDestroy();
            }

            transform.SetParent(null, false);
            MarkDestroyed();
        }

        internal GameObject CloneInto(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.selfActive = selfActive;
            copy.layer = layer;
            map[this] = copy;
            map[transform] = copy.transform;
            transform.CopyTo(copy.transform);
            copy.transform.SetParent(parent, false);
            foreach (Component component in components)
            {
                if (component is Transform)
                {
                    continue;
                }

                Component clone = component.CloneFor(copy);
                copy.Attach(clone);
                map[component] = clone;
            }

            foreach (Transform child in transform.Children)
            {
                child.gameObject.CloneInto(map, copy.transform);
            }

            return copy;
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Frame.Register(behaviour);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner { get; set; }

        internal override bool IsDestroyed => base.IsDestroyed || Owner == null;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        internal virtual Component CloneFor(GameObject owner)
        {
            // MemberwiseClone copies every instance field, serialized or not. Unity's Instantiate
            // copies only serialized data, so non-serialized fields start at their defaults.
            var clone = (Component)MemberwiseClone();
            clone.Owner = owner;
            clone.NewIdentity();
            clone.ResetLife();
            return clone;
        }

        internal virtual void ResetLife()
        {
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// Awake, Start, FixedUpdate, Update, LateUpdate and OnDestroy are found by name, public or not,
    /// and called the way the engine calls them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken { get; private set; }
        internal bool Started { get; set; }

        internal override void ResetLife()
        {
            Awoken = false;
            Started = false;
        }

        internal void SendAwake()
        {
            if (Awoken)
            {
                return;
            }

            Awoken = true;
            Send("Awake");
        }

        internal void SendDestroy()
        {
            if (base.IsDestroyed)
            {
                return;
            }

            if (Awoken)
            {
                Send("OnDestroy");
            }

            MarkDestroyed();
        }

        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, message), out MethodInfo method))
                {
                    for (Type current = type; current != null && method == null && current != typeof(MonoBehaviour); current = current.BaseType)
                    {
                        method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }

                    Messages[(type, message)] = method;
                }

                return method;
            }
        }
    }
}
