// Stand-in for the Unity engine, written for this project: time and the audio clock, coroutines
// and what they wait for, the log, PlayerPrefs kept in a JSON file, Resources read from JSON files
// beside the program, and the attributes the scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using StandIn;

namespace UnityEngine
{
    public static class Time
    {
        internal static double scaledClock;
        internal static double unscaledClock;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime => (float)unscaledClock;
        public static float timeScale { get; set; } = 1f;

        /// <summary>
        /// One frame: the time scale stretches scaled time only; the audio clock runs on regardless.
        /// </summary>
        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledClock += seconds;
            deltaTime = seconds * timeScale;
            scaledClock += deltaTime;
            AudioSettings.dspTime += seconds;
        }

        internal static void Forget()
        {
            scaledClock = unscaledClock = AudioSettings.dspTime = 0d;
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }
    }

    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
        public static int outputSampleRate => 48000;
    }

    public static class Application
    {
        public static bool isPlaying => true;

        /// <summary>
        /// Asks the start to end after this frame.
        /// </summary>
        public static void Quit() => World.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message, Object context) => Write(null, message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogWarning(object message, Object context) => Write("Warning", message);

        public static void LogError(object message, Object context) => Write("Error", message);

        internal static void Write(string level, object message) =>
            Console.WriteLine(level == null ? $"{message}" : $"{level}: {message}");
    }

    public class YieldInstruction
    {
        /// <summary>
        /// Called when a coroutine yields this; the coroutine resumes once the returned test holds
        /// (null: on the next frame).
        /// </summary>
        internal virtual Func<bool> Begin() => null;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        private readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;

        internal override Func<bool> Begin() => World.After(() => Time.scaledClock, seconds);
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        private readonly float seconds;

        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;

        internal override Func<bool> Begin() => World.After(() => Time.unscaledClock, seconds);
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private Func<bool> waitingFor;
        private long readyFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            routines.Push(routine);
        }

        internal MonoBehaviour Owner { get; }
        internal bool Done { get; private set; }
        internal bool Ready => World.Frame >= readyFrame && (waitingFor == null || waitingFor());

        internal override Func<bool> Begin() => () => Done;

        internal void Stop() => Done = true;

        /// <summary>
        /// Runs to the next yield; a yielded IEnumerator runs inside this coroutine until it ends.
        /// </summary>
        internal void Advance()
        {
            while (!Done)
            {
                IEnumerator routine = routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception exception)
                {
                    // As in the engine, a coroutine that throws is logged and ends.
                    World.Report(exception);
                    Done = true;
                    return;
                }

                if (!moved)
                {
                    routines.Pop();
                    Done = routines.Count == 0;
                    continue;
                }

                if (routine.Current is IEnumerator nested)
                {
                    routines.Push(nested);
                    continue;
                }

                waitingFor = (routine.Current as YieldInstruction)?.Begin();
                readyFrame = World.Frame + 1;
                return;
            }
        }
    }

    public static class PlayerPrefs
    {
        private static SortedDictionary<string, int> values;

        private static SortedDictionary<string, int> Values => values ??= Read();

        /// <summary>
        /// PLAYERPREFS_PATH names the file; without it, PlayerPrefs.json in the working directory.
        /// </summary>
        private static string FilePath =>
            Environment.GetEnvironmentVariable("PLAYERPREFS_PATH") is { Length: > 0 } path ? path : "PlayerPrefs.json";

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int value) ? value : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save() =>
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));

        /// <summary>
        /// Starts from empty preferences without reading the file again.
        /// </summary>
        internal static void Forget() => values = new SortedDictionary<string, int>();

        private static SortedDictionary<string, int> Read() =>
            File.Exists(FilePath)
                ? JsonSerializer.Deserialize<SortedDictionary<string, int>>(File.ReadAllText(FilePath))
                : new SortedDictionary<string, int>();
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        /// <summary>
        /// Reads Resources/&lt;path&gt;.json beside the program into a new asset, setting its serialized
        /// fields by name; a string given for an AudioClip or Sprite becomes a blank placeholder of
        /// that name. Without the file: null. Each path is read once, as the engine keeps assets.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue(path, out Object cached))
                return cached as T;

            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
            if (!File.Exists(file))
                return null;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
            var asset = (T)Read(typeof(T), document.RootElement);
            asset.name = Path.GetFileName(path);
            loaded[path] = asset;
            return asset;
        }

        internal static void Forget() => loaded.Clear();

        private static object Read(Type type, JsonElement json)
        {
            if (type == typeof(float))
                return json.GetSingle();
            if (type == typeof(int))
                return json.GetInt32();
            if (type == typeof(string))
                return json.GetString();
            if (type == typeof(AudioClip) || type == typeof(Sprite))
                return World.Placeholder(type, json.GetString());

            object value = Activator.CreateInstance(type, true);
            foreach (JsonProperty property in json.EnumerateObject())
            {
                FieldInfo field = World.FieldOf(type, property.Name);
                field.SetValue(value, Read(field.FieldType, property.Value));
            }
            return value;
        }
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad,
    }

    /// <summary>
    /// Marks a static method that the start runs once at boot, before the first scene loads.
    /// </summary>
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => LoadType = loadType;

        internal RuntimeInitializeLoadType LoadType { get; }
    }

    /// <summary>
    /// The attributes below are hints for the editor's inspector and menus; with no editor they
    /// only let the scripts compile.
    /// </summary>
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min)
        {
        }
    }

    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public sealed class InspectorNameAttribute : Attribute
    {
        public InspectorNameAttribute(string displayName)
        {
        }
    }

    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }

    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
        }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    /// <summary>
    /// AddComponent adds the required component first when the object lacks it.
    /// </summary>
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) => requiredType = requiredComponent;

        internal Type requiredType { get; }
    }
}

namespace UnityEngine.Serialization
{
    /// <summary>
    /// Lets the editor read data saved under a field's old name; the stand-in reads current names.
    /// </summary>
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName)
        {
        }
    }
}
