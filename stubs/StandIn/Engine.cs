// The stand-in's own entry, written for this project: what the Unity engine's player and editor do
// for a game, for the start (host/) and the tests. Boot, register scenes, step frames, give input,
// set an inspector field, make prefabs and placeholder assets, and reset the world.
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace StandIn
{
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>
        /// Set once the game has called Application.Quit.
        /// </summary>
        public static bool QuitRequested => World.QuitRequested;

        /// <summary>
        /// The builder makes the scene's objects (the scene file's part); the first scene
        /// registered is the one Boot loads.
        /// </summary>
        public static void RegisterScene(string sceneName, Action build)
        {
            World.Builders[sceneName] = build;
            World.FirstScene ??= sceneName;
        }

        /// <summary>
        /// Runs the game's BeforeSceneLoad methods, then loads the first registered scene.
        /// </summary>
        public static void Boot(Assembly game)
        {
            foreach (MethodInfo method in game.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.LoadType == RuntimeInitializeLoadType.BeforeSceneLoad)
                    World.Safely(() => method.Invoke(null, null));
            }
            World.LoadNow(World.FirstScene);
        }

        public static void Step(float seconds = FrameSeconds) => World.Step(seconds);

        /// <summary>
        /// Frames of FrameSeconds for the given time, or until the game quits.
        /// </summary>
        public static void Run(float seconds)
        {
            for (int frame = (int)Math.Round(seconds / FrameSeconds); frame > 0 && !QuitRequested; frame--)
                World.Step(FrameSeconds);
        }

        /// <summary>
        /// q, w, e, r or space, seen during the next frame.
        /// </summary>
        public static void PressKey(string key) => Keyboard.current.Press(key);

        public static void PressMouse() => Mouse.current.leftButton.Queue();

        /// <summary>
        /// Clicks the object's Button if it is active, enabled and interactable; tells whether it did.
        /// </summary>
        public static bool Click(GameObject target)
        {
            Button button = target?.GetComponent<Button>();
            if (button == null || !button.isActiveAndEnabled || !button.interactable)
                return false;
            World.Safely(button.onClick.Invoke);
            return true;
        }

        /// <summary>
        /// A pointer click at screen x on the object's click handlers; tells whether any took it.
        /// </summary>
        public static bool PointerClick(GameObject target, float x)
        {
            bool handled = false;
            foreach (Component component in target.components.ToArray())
            {
                if (component is IPointerClickHandler handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    World.Safely(() => handler.OnPointerClick(new PointerEventData(new Vector2(x, 0f))));
                    handled = true;
                }
            }
            return handled;
        }

        /// <summary>
        /// Sets a field, private ones included, as the scene file would through the inspector.
        /// </summary>
        public static void SetField(object target, string fieldName, object value) =>
            World.FieldOf(target.GetType(), fieldName).SetValue(target, value);

        /// <summary>
        /// An object in no scene, neither found nor updated, for Instantiate to copy.
        /// </summary>
        public static T MakePrefab<T>(string name) where T : Component
        {
            World.MakingPrefab = true;
            try
            {
                return new GameObject(name, typeof(T)).GetComponent<T>();
            }
            finally
            {
                World.MakingPrefab = false;
            }
        }

        /// <summary>
        /// A blank Sprite or AudioClip of that name, standing in for missing art or sound.
        /// </summary>
        public static T Placeholder<T>(string name) where T : UnityEngine.Object => (T)World.Placeholder(typeof(T), name);

        /// <summary>
        /// The characters the text shows: rich-text tags left out, cut at maxVisibleCharacters.
        /// </summary>
        public static string ShownText(TMP_Text text)
        {
            string plain = TMP_Text.WithoutTags(text.text);
            return plain.Substring(0, Math.Clamp(text.maxVisibleCharacters, 0, plain.Length));
        }

        /// <summary>
        /// Destroys everything, forgets scenes, time, input, loaded assets and preferences.
        /// </summary>
        public static void Reset() => World.Reset();
    }
}
