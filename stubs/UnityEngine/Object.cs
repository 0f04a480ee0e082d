// Stand-in for the Unity engine, written for this project: objects, components and game objects.
// The lifecycle that drives them (Awake, OnEnable, Start, Update, ...) lives in StandIn/World.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public enum FindObjectsSortMode
    {
        None,
    }

    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public string name
        {
            get => this is Component component ? component.gameObject.objectName : objectName;
            // Unlike Unity, where the setter is public and renaming a component renames its game
            // object, this setter is internal, and on a component it sets a name that the getter
            // never reads.
            internal set => objectName = value;
        }

        public static void Destroy(Object obj) => World.Destroy(obj);

        public static void DontDestroyOnLoad(Object target) => World.KeepOnLoad(target);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => World.Instantiate(original, parent);

        public static T FindFirstObjectByType<T>() where T : Object => World.Find<T>(false).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            return World.Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        }

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftGone = left is null || left.destroyed;
            bool rightGone = right is null || right.destroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => other is Object unityObject ? this == unityObject : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => World.InChildren<T>(gameObject, includeInactive).ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awoken;
        internal bool running;
        internal bool started;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value)
                    return;
                enabledSelf = value;
                World.EnabledChanged(this);
            }
        }

        /// <summary>
        /// True from just before OnEnable until just before OnDisable, as the engine reports it.
        /// </summary>
        public bool isActiveAndEnabled => running;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>
        /// The scene of a root object; children take their root's. The default scene marks a prefab.
        /// </summary>
        internal Scene home;
        internal bool dying;

        public Transform transform { get; internal set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.home;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        /// <summary>
        /// Naming RectTransform among the types makes the object's transform a RectTransform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            World.Register(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent requirement in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(requirement.requiredType) == null)
                    AddComponent(requirement.requiredType);
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            World.Added(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>(bool includeInactive) => World.InChildren<T>(this, includeInactive).FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf == value)
                return;
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            World.ActiveChanged(this, wasActive);
        }

        /// <summary>
        /// Active objects only; a name with '/' is a path whose last part is the object and whose
        /// earlier parts are its parents.
        /// </summary>
        public static GameObject Find(string name) => World.FindActive(name);
    }
}
