using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// The engine's part for one run of the game: boots it, runs frames of 1/60 s, gives the
    /// player's input and tells what the screen would show. The tests play through it too.
    /// </summary>
    public sealed class Session
    {
        public const string Commands = "wait S, beat, key K (q, w, e, r, space), click, button NAME, point NAME X, show, quit";

        /// <summary>
        /// How long `beat` waits for the handle before it gives up.
        /// </summary>
        private const float BeatSearchSeconds = 10f;

        private readonly TextWriter output;

        public Session(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// Registers the six scenes with MainMenu first, then boots: the game's bootstraps run
        /// before MainMenu loads.
        /// </summary>
        public void Boot()
        {
            Scenes.Register();
            SceneManager.activeSceneChanged += (previous, next) => output.WriteLine($"== scene: {next.name} ==");
            Engine.Boot(typeof(SceneFlowController).Assembly);
        }

        /// <summary>
        /// Runs one typed command; false once the session is over.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;

            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            try
            {
                switch (words[0])
                {
                    case "wait":
                        Engine.Run(Number(argument));
                        break;
                    case "beat":
                        if (!Beat())
                            output.WriteLine("No beat: this scene has no running metronome.");
                        break;
                    case "key":
                        Engine.PressKey(argument);
                        Engine.Step();
                        break;
                    case "click":
                        Engine.PressMouse();
                        Engine.Step();
                        break;
                    case "button":
                        if (!Engine.Click(GameObject.Find(argument)))
                            output.WriteLine($"'{argument}' is not an active, interactable button.");
                        Engine.Step();
                        break;
                    case "point":
                        int split = argument.LastIndexOf(' ');
                        GameObject target = split > 0 ? GameObject.Find(argument.Substring(0, split)) : null;
                        if (target == null || !Engine.PointerClick(target, Number(argument.Substring(split + 1))))
                            output.WriteLine($"Nothing active takes a click at '{argument}'.");
                        Engine.Step();
                        break;
                    case "show":
                        output.Write(Show());
                        break;
                    case "quit":
                        return false;
                    default:
                        output.WriteLine($"Unknown command '{words[0]}'. Commands: {Commands}.");
                        break;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException)
            {
                output.WriteLine($"{exception.Message} Commands: {Commands}.");
            }

            return !Engine.QuitRequested;
        }

        /// <summary>
        /// Runs frames until the metronome's handle next enters its hit zone, as a player watches it
        /// before pressing; false if none did.
        /// </summary>
        public bool Beat()
        {
            var metronome = Object.FindFirstObjectByType<PingPongMetronomeUI>();
            if (metronome == null)
                return false;

            bool wasInside = metronome.IsInsideHitZone;
            for (int frame = 0; frame < BeatSearchSeconds / Engine.FrameSeconds && !Engine.QuitRequested; frame++)
            {
                Engine.Step();
                // The scene may have changed under it.
                if (metronome == null)
                    return false;
                bool inside = metronome.IsInsideHitZone;
                if (inside && !wasInside)
                    return true;
                wasInside = inside;
            }
            return false;
        }

        /// <summary>
        /// The scene, the music, the listener volume, whether the game is paused, each active text
        /// as far as it is shown, each active image and sprite renderer's sprite (with a bar's
        /// fill), and each active button.
        /// </summary>
        public string Show()
        {
            Scene scene = SceneManager.GetActiveScene();
            AudioSource music = Music();
            var screen = new StringBuilder();
            screen.AppendLine($"scene: {scene.name}");
            screen.AppendLine(music != null && music.isPlaying ? $"music: {music.clip.name}{(music.loop ? ", looping" : ", once")}" : "music: none");
            screen.AppendLine($"volume: {AudioListener.volume.ToString("0.##", CultureInfo.InvariantCulture)}");
            screen.AppendLine($"paused: {(Time.timeScale == 0f ? "yes" : "no")}");

            foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (text.gameObject.scene == scene)
                    screen.AppendLine($"  {PathOf(text.transform)}: {Engine.ShownText(text)}");
            }

            // One pass over both kinds keeps them in scene order.
            foreach (Component shown in Object.FindObjectsByType<Component>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                Image image = shown as Image;
                Sprite sprite = image != null ? (image.isActiveAndEnabled ? image.sprite : null) : (shown as SpriteRenderer)?.sprite;
                if (sprite == null || shown.gameObject.scene != scene)
                    continue;
                string fill = sprite.name.StartsWith(Scenes.BarSpritePrefix) ? $", fill {image.fillAmount.ToString("0.00", CultureInfo.InvariantCulture)}" : string.Empty;
                screen.AppendLine($"  {PathOf(shown.transform)}: {sprite.name}{fill}");
            }

            foreach (Button button in Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (button.gameObject.scene == scene && button.isActiveAndEnabled)
                    screen.AppendLine($"  [{PathOf(button.transform)}] {(button.interactable ? "interactable" : "not interactable")}");
            }

            return screen.ToString();
        }

        /// <summary>
        /// The source that GameMusicController adds to its own object.
        /// </summary>
        public static AudioSource Music() =>
            Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .FirstOrDefault(source => source.gameObject.name == nameof(GameMusicController));

        /// <summary>
        /// The names from below the scene's root canvas down to the object: what `button` takes
        /// where names repeat.
        /// </summary>
        private static string PathOf(Transform target) =>
            target.parent == null || target.parent.parent == null ? target.name : PathOf(target.parent) + "/" + target.name;

        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
