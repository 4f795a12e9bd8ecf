// Stand-in for the Unity engine (not the engine): objects, game objects, components and the frame
// loop, written from what the game's scripts and the host call. Engine state is kept in private
// fields and auto-properties, so a script's reflection sees none of it. The transform hierarchy
// composes positions only; rotations and scales are kept as they are set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        public virtual string name { get; set; }

        internal bool IsDestroyed { get; private set; }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.IsDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (!a && !b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// For a component this copies that one component, which keeps the same owner. Unity
        /// instead clones the component's whole game object and returns the copy of the component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = Instantiate(original);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>
        /// This destroys at once, whereas Unity waits for the end of the frame. No script's
        /// OnDisable or OnDestroy method is called here, and Unity calls both.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.OnDestroy();
            }
        }

        /// <summary>
        /// Only a game object is accepted here: a component throws InvalidCastException. Unity
        /// takes a component and keeps its game object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).KeptOnLoad = true;
        }

        /// <summary>Active objects only; the array's element type is the type asked for.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = GameObject.All.Where(go => go.activeInHierarchy)
                                  .SelectMany<GameObject, Object>(go => type == typeof(GameObject)
                                                        ? new Object[] { go }
                                                        : go.GetComponents<Component>().Where(type.IsInstanceOfType))
                                  .ToArray();
            var result = Array.CreateInstance(type, found.Length);
            Array.Copy(found, result, found.Length);
            return (Object[])result;
        }

        internal virtual Object Clone()
        {
            return (Object)MemberwiseClone();
        }

        internal virtual void OnDestroy()
        {
            IsDestroyed = true;
        }
    }
#pragma warning restore CS0660, CS0661

    public enum SendMessageOptions
    {
        DontRequireReceiver
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();

        private readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { Owner = this };
            components.Add(transform);
            All.Add(this);
        }

        public string tag { get; set; } = "Untagged";

        public Transform transform { get; private set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
            => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal bool KeptOnLoad { get; set; }

        public bool CompareTag(string value)
        {
            return tag == value;
        }

        /// <summary>
        /// This matches the name alone. Unity also takes a path with slashes through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            return All.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        }

        /// <summary>Awake (once) and OnEnable for each script that wakes up, OnDisable for each that goes.</summary>
        public void SetActive(bool value)
        {
            var before = LiveBehaviours();
            activeSelf = value;
            var after = LiveBehaviours();

            foreach (var behaviour in after.Except(before))
            {
                behaviour.Enable();
            }

            foreach (var behaviour in before.Except(after))
            {
                behaviour.Call("OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!GetComponent(required.Required.FullName))
                {
                    AddComponent(required.Required);
                }
            }

            var component = (Component)Activator.CreateInstance(type);
            component.Owner = this;
            components.Add(component);

            if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled)
            {
                behaviour.Enable();
            }

            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>By the type's name or full name.</summary>
        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return Tree().Where(go => includeInactive || go.activeInHierarchy)
                         .SelectMany(go => go.GetComponents<T>())
                         .FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return Tree().Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<T>()).ToArray();
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            foreach (var component in components.ToList())
            {
                component.Call(methodName);
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            return new[] { this }.Concat(transform.Cast<Transform>().SelectMany(t => t.gameObject.Tree()));
        }

        private List<MonoBehaviour> LiveBehaviours()
        {
            return Tree().SelectMany(go => go.GetComponents<MonoBehaviour>()).Where(b => b.isActiveAndEnabled).ToList();
        }

        /// <summary>
        /// Clones the hierarchy: new components whose public and [SerializeField] fields (all fields
        /// of the engine's own components) are copied, with references into the hierarchy pointed
        /// at the clones and lists copied. The clones wake up once all of them exist.
        /// </summary>
        internal override Object Clone()
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(map, null);

            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                for (var type = pair.Key.GetType(); type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var engine = type.Assembly == typeof(Object).Assembly;

                        if ((engine && !typeof(Events.UnityEvent).IsAssignableFrom(field.FieldType))
                            || (!engine && (field.IsPublic || field.IsDefined(typeof(SerializeField)))))
                        {
                            field.SetValue(pair.Value, CloneValue(field.GetValue(pair.Key), map));
                        }
                    }
                }
            }

            foreach (var behaviour in clone.LiveBehaviours())
            {
                behaviour.Enable();
            }

            return clone;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var clone = new GameObject(name) { tag = tag, activeSelf = false };
            clone.transform.SetParent(parent);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            map[this] = clone;
            map[transform] = clone.transform;

            foreach (var component in components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType());
                copy.Owner = clone;
                clone.components.Add(copy);
                map[component] = copy;
            }

            foreach (Transform child in transform)
            {
                child.gameObject.CloneTree(map, clone.transform);
            }

            clone.activeSelf = activeSelf;
            return clone;
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out var mapped))
            {
                return mapped;
            }

            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (var i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CloneValue(array.GetValue(i), map), i);
                }

                return copy;
            }

            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                {
                    copy.Add(CloneValue(item, map));
                }

                return copy;
            }

            return value;
        }

        internal override void OnDestroy()
        {
            foreach (Transform child in transform)
            {
                child.gameObject.OnDestroy();
            }

            foreach (var component in components)
            {
                component.OnDestroy();
            }

            transform.SetParent(null);
            All.Remove(this);
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner { get; set; }

        public GameObject gameObject => Owner;

        public Transform transform => Owner.transform;

        public override string name
        {
            get { return Owner.name; }
            set { Owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return Owner.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return Owner.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return Owner.GetComponentsInChildren<T>();
        }

        /// <summary>Calls the parameterless method of that name, private ones too; false where there is none.</summary>
        internal bool Call(string method)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                          null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(this, null);
                    return true;
                }
            }

            return false;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag, so no OnEnable or OnDisable is called, unlike in
        /// Unity.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private readonly Dictionary<IEnumerator, float> coroutines = new Dictionary<IEnumerator, float>();

        internal bool Awoken { get; private set; }

        internal bool Started { get; set; }

        /// <summary>Runs the routine to its first yield, then on later frames; WaitForSeconds waits.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Resume(routine);
        }

        internal void Enable()
        {
            if (!Awoken)
            {
                Awoken = true;
                Call("Awake");
            }

            Call("OnEnable");
        }

        /// <summary>
        /// Routines resume only while the script is active and enabled, because the frame loop
        /// skips the rest. So disabling a script pauses its routines, and reactivating its object
        /// resumes them. Unity runs them on through a disable and stops them for good when the
        /// object is deactivated.
        /// </summary>
        internal void RunCoroutines()
        {
            foreach (var routine in coroutines.Where(p => p.Value < Time.time).Select(p => p.Key).ToList())
            {
                Resume(routine);
            }
        }

        private void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                coroutines[routine] = Time.time + ((routine.Current as WaitForSeconds)?.Seconds ?? 0.0f);
            }
            else
            {
                coroutines.Remove(routine);
            }
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation
        {
            get { return localRotation; }
            set { localRotation = value; }
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value); }
        }

        /// <summary>Keeps the world position.</summary>
        public void SetParent(Transform newParent)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            position = world;
        }

        /// <summary>Over a copy, so callers may destroy children while looping.</summary>
        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute(float height)
        {
        }
    }

    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type required)
        {
            Required = required;
        }

        public Type Required { get; }
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }
}
