// Stand-in for the Unity engine, written for this project: the one static world that the engine
// would run. It keeps the loaded objects, wakes and drives their components in the engine's order,
// runs coroutines, loads scenes whole at the start of the frame after they are asked for, and
// destroys objects at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    internal static class World
    {
        /// <summary>
        /// Frames add up clock values in steps that binary fractions cannot hold exactly, so a wait
        /// of one second after sixty frames of 1/60 s counts as over.
        /// </summary>
        private const double ClockTolerance = 1e-6;

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> doomed = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Scene kept = new Scene("DontDestroyOnLoad", -1);
        private static int sceneCount;
        /// <summary>
        /// Above zero while a scene or a copy is being built: new objects wait to be woken until
        /// the whole of it exists.
        /// </summary>
        private static int holding;

        internal static string FirstScene;
        internal static string PendingScene;
        internal static bool QuitRequested;
        internal static bool MakingPrefab;
        internal static long Frame;
        internal static Scene Active = new Scene(string.Empty, ++sceneCount);

        internal static void Register(GameObject go)
        {
            if (MakingPrefab)
                return;
            go.home = Active;
            objects.Add(go);
        }

        /// <summary>
        /// Not destroyed or being destroyed, and in a scene rather than a prefab.
        /// </summary>
        private static bool IsLive(GameObject go) => !go.destroyed && !go.dying && go.scene.Handle != 0;

        internal static void Added(Component component)
        {
            if (holding == 0 && IsLive(component.gameObject) && component.gameObject.activeInHierarchy)
                Wake(component);
        }

        private static void Wake(Component component)
        {
            if (!(component is Behaviour behaviour) || behaviour.awoken)
                return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
            if (behaviour.enabled && !behaviour.running && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
                Enable(behaviour);
        }

        private static void Enable(Behaviour behaviour)
        {
            behaviour.running = true;
            Send(behaviour, "OnEnable");
        }

        private static void Disable(Behaviour behaviour)
        {
            behaviour.running = false;
            Send(behaviour, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!behaviour.awoken || behaviour.destroyed || !IsLive(behaviour.gameObject) || !behaviour.gameObject.activeInHierarchy)
                return;
            if (behaviour.enabled && !behaviour.running)
                Enable(behaviour);
            else if (!behaviour.enabled && behaviour.running)
                Disable(behaviour);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (holding > 0 || !IsLive(go) || go.activeInHierarchy == wasActive)
                return;
            if (wasActive)
                Deactivate(go);
            else
                Activate(go);
        }

        /// <summary>
        /// The object has become active in the hierarchy: a component that never woke gets Awake
        /// then OnEnable, an enabled one that slept gets OnEnable; then the active children.
        /// </summary>
        private static void Activate(GameObject go)
        {
            foreach (Component component in go.components.ToArray())
            {
                if (!go.activeInHierarchy)
                    return;
                if (component is Behaviour behaviour && behaviour.awoken)
                {
                    if (behaviour.enabled && !behaviour.running && !behaviour.destroyed)
                        Enable(behaviour);
                }
                else
                {
                    Wake(component);
                }
            }

            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf && go.activeInHierarchy)
                    Activate(child.gameObject);
            }
        }

        /// <summary>
        /// OnDisable for each running component below and on the object; their coroutines stop.
        /// </summary>
        private static void Deactivate(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                    Deactivate(child.gameObject);
            }

            foreach (Component component in go.components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.running)
                    Disable(behaviour);
            }

            StopCoroutines(coroutine => coroutine.Owner.gameObject == go);
        }

        internal static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed)
                doomed.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
                return;

            switch (obj)
            {
                case GameObject go:
                    // Marked first, so what OnDisable and OnDestroy switch on or add below stays
                    // asleep.
                    bool wasLive = IsLive(go);
                    foreach (Transform part in InChildren<Transform>(go, true).ToArray())
                        part.gameObject.dying = true;
                    if (go.activeInHierarchy && wasLive)
                        Deactivate(go);
                    Dispose(go);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    break;
                case Transform _:
                    Debug.Write("Error", "Destroying the transform of an object is not permitted.");
                    break;
                case Component component:
                    if (component is Behaviour behaviour)
                    {
                        if (behaviour.running)
                            Disable(behaviour);
                        if (behaviour.awoken)
                            Send(behaviour, "OnDestroy");
                    }
                    StopCoroutines(coroutine => coroutine.Owner == component);
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        /// <summary>
        /// OnDestroy reaches only components that were woken, as the engine sends it only to
        /// objects that were once active.
        /// </summary>
        private static void Dispose(GameObject go)
        {
            foreach (Transform child in go.transform.children.ToArray())
                Dispose(child.gameObject);

            foreach (Component component in go.components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.awoken)
                    Send(behaviour, "OnDestroy");
                component.destroyed = true;
            }

            StopCoroutines(coroutine => coroutine.Owner.gameObject == go);
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static void KeepOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!(go is null) && IsLive(go))
                go.transform.root.gameObject.home = kept;
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !(includeInactive || go.activeInHierarchy))
                    continue;
                foreach (Component component in go.components)
                {
                    if (component is T match)
                        yield return match;
                }
            }
        }

        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy)
                yield break;
            foreach (T match in go.components.OfType<T>().ToArray())
                yield return match;
            foreach (Transform child in go.transform.children.ToArray())
            {
                foreach (T match in InChildren<T>(child.gameObject, includeInactive))
                    yield return match;
            }
        }

        internal static GameObject FindActive(string path)
        {
            string[] names = path.Split('/');
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy || go.name != names[names.Length - 1])
                    continue;
                Transform ancestor = go.transform;
                bool matches = true;
                for (int index = names.Length - 2; index >= 0 && matches; index--)
                {
                    ancestor = ancestor.parent;
                    matches = !(ancestor is null) && ancestor.name == names[index];
                }
                if (matches)
                    return go;
            }
            return null;
        }

        /// <summary>
        /// Copies the object with its children and components into the active scene, then wakes
        /// the copy.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject copy;
            holding++;
            try
            {
                copy = CopyTree(source, copies);
                copy.transform.SetParent(parent, false);
            }
            finally
            {
                holding--;
            }

            if (copy.activeInHierarchy)
                Activate(copy);
            return (T)copies[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            // In this stub the copy keeps the source's exact name. Unity's Instantiate instead
            // adds "(Clone)" to the name of the top copied object.
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            copy.components.Clear();
            foreach (Component part in source.components)
            {
                var clone = (Component)part.Copy();
                clone.gameObject = copy;
                if (clone is Behaviour behaviour)
                    behaviour.awoken = behaviour.running = behaviour.started = false;
                if (clone is Transform transform)
                {
                    transform.children = new List<Transform>();
                    transform.parentTransform = null;
                    copy.transform = transform;
                }
                copy.components.Add(clone);
                copies[part] = clone;
            }

            copies[source] = copy;
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
                return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.Write("Error", $"Coroutine couldn't be started because the game object '{owner.name}' is inactive.");
                return null;
            }

            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        /// <summary>
        /// A test that holds once the clock has run on for the given seconds from now.
        /// </summary>
        internal static Func<bool> After(Func<double> clock, float seconds)
        {
            double until = clock() + seconds - ClockTolerance;
            return () => clock() >= until;
        }

        private static void StopCoroutines(Func<Coroutine, bool> which)
        {
            foreach (Coroutine coroutine in coroutines.Where(which).ToArray())
                coroutine.Stop();
        }

        /// <summary>
        /// One frame: time, input, the scene requested since the last frame loads, Start for
        /// newcomers, Update, tweens, coroutines, LateUpdate, then the destroyed objects go.
        /// </summary>
        internal static void Step(float seconds)
        {
            Frame++;
            Time.Advance(seconds);
            Keyboard.current.BeginFrame();
            Mouse.current.leftButton.BeginFrame();

            if (PendingScene != null)
            {
                string sceneName = PendingScene;
                PendingScene = null;
                LoadNow(sceneName);
            }

            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.started || !behaviour.running)
                    continue;
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine)
                    StartCoroutine(behaviour, routine);
            }

            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.started && behaviour.running)
                    Send(behaviour, "Update");
            }

            // Tweens run in the Update phase, so a coroutine waiting on one resumes in the frame
            // it completes.
            DOTween.Advance();

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.Done && coroutine.Ready)
                    coroutine.Advance();
            }
            coroutines.RemoveAll(coroutine => coroutine.Done);

            foreach (MonoBehaviour behaviour in Running())
            {
                if (behaviour.started && behaviour.running)
                    Send(behaviour, "LateUpdate");
            }

            while (doomed.Count > 0)
            {
                Object[] batch = doomed.ToArray();
                doomed.Clear();
                foreach (Object obj in batch)
                    DestroyNow(obj);
            }
        }

        private static MonoBehaviour[] Running() =>
            objects.Where(go => !go.destroyed && go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>())
                .Where(behaviour => behaviour.running)
                .ToArray();

        /// <summary>
        /// The old scene's objects go, except those kept with DontDestroyOnLoad; the new scene is
        /// built whole by its builder and only then woken, so Awake finds every object in it.
        /// </summary>
        internal static void LoadNow(string sceneName)
        {
            if (sceneName == null || !Builders.TryGetValue(sceneName, out Action build))
            {
                Debug.Write("Error", $"Scene '{sceneName}' couldn't be loaded because the start did not register it.");
                return;
            }

            Scene previous = Active;
            foreach (GameObject go in objects.ToArray())
            {
                if (go.home == previous && go.transform.parent is null)
                    DestroyNow(go);
            }

            Active = new Scene(sceneName, ++sceneCount);
            holding++;
            try
            {
                build();
            }
            finally
            {
                holding--;
            }

            foreach (GameObject go in objects.ToArray())
            {
                if (go.home == Active && go.transform.parent is null && go.activeSelf && !go.destroyed)
                    Activate(go);
            }

            SceneManager.Replaced(previous, Active);
        }

        internal static object Send(Behaviour behaviour, string message)
        {
            if (!(behaviour is MonoBehaviour))
                return null;

            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type owner = type; method == null && owner != typeof(MonoBehaviour); owner = owner.BaseType)
                    method = owner.GetMethod(message, Members, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }

            if (method == null)
                return null;
            try
            {
                return method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Report(exception.InnerException);
                return null;
            }
        }

        /// <summary>
        /// As in the engine, an exception in a script is logged and the frame goes on.
        /// </summary>
        internal static void Safely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Report(exception);
            }
        }

        internal static void Report(Exception exception) => Debug.Write("Exception", exception);

        internal static FieldInfo FieldOf(Type type, string fieldName)
        {
            for (Type owner = type; owner != null; owner = owner.BaseType)
            {
                FieldInfo field = owner.GetField(fieldName, Members);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(type.Name, fieldName);
        }

        internal static Object Placeholder(Type type, string name)
        {
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }

        internal static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent is null)
                    DestroyNow(go);
            }

            objects.Clear();
            doomed.Clear();
            coroutines.Clear();
            Builders.Clear();
            FirstScene = PendingScene = null;
            QuitRequested = MakingPrefab = false;
            holding = 0;
            Frame = 0;
            Active = new Scene(string.Empty, ++sceneCount);
            Time.Forget();
            PlayerPrefs.Forget();
            Resources.Forget();
            DOTween.Forget();
            SceneManager.Forget();
            Keyboard.Forget();
            Mouse.Forget();
            AudioListener.volume = 1f;
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// What a coroutine waits for when it yields a condition, such as a tween's completion.
    /// </summary>
    internal sealed class Until : YieldInstruction
    {
        private readonly Func<bool> condition;

        internal Until(Func<bool> condition) => this.condition = condition;

        internal override Func<bool> Begin() => condition;
    }
}
