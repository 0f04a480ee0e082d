using System;
using System.IO;
using Host;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from a reset world and empty preferences, and plays the game as the start
    /// joins it: the start's scenes, its typed commands, frames of 1/60 s.
    /// </summary>
    public abstract class GameTest
    {
        /// <summary>
        /// Where a saved game keeps the battle to continue from.
        /// </summary>
        protected const string BattleNumberKey = "scene-flow.battle-number";

        protected static readonly string PreferencesFile =
            Path.Combine(Path.GetTempPath(), $"game-tests-{Environment.ProcessId}.json");

        protected readonly Session Session = new Session(TextWriter.Null);

        protected GameTest()
        {
            Environment.SetEnvironmentVariable("PLAYERPREFS_PATH", PreferencesFile);
            Engine.Reset();
            // The castle picks its attacks at random; a fixed seed makes each run the same.
            UnityEngine.Random.InitState(12345);
        }

        protected static string SceneName => SceneManager.GetActiveScene().name;

        protected static AudioSource Music => Session.Music();

        protected static GameMusicLibrary Library => Resources.Load<GameMusicLibrary>("GameMusicLibrary");

        protected static T Find<T>() where T : Object => Object.FindFirstObjectByType<T>();

        protected static string Shown(string path) => Engine.ShownText(GameObject.Find(path).GetComponent<TMP_Text>());

        protected void Do(params string[] commands)
        {
            foreach (string command in commands)
                Session.Execute(command);
        }

        /// <summary>
        /// A saved game at this battle: continue from the menu, start the fight, sit out the
        /// countdown.
        /// </summary>
        protected void EnterBattle(int battleNumber)
        {
            PlayerPrefs.SetInt(BattleNumberKey, battleNumber);
            Session.Boot();
            Do("button btn_continue", "button btn_start_battle", "wait 4.2");
        }

        /// <summary>
        /// Runs frames until the condition holds, for at most the given game time.
        /// </summary>
        protected static bool RunUntil(Func<bool> condition, float seconds)
        {
            for (float waited = 0f; waited < seconds; waited += Engine.FrameSeconds)
            {
                Engine.Step();
                if (condition())
                    return true;
            }
            return false;
        }

        protected static SpellCaster.Element[] Elements(string letters)
        {
            var elements = new SpellCaster.Element[letters.Length];
            for (int index = 0; index < letters.Length; index++)
                elements[index] = (SpellCaster.Element)"FIBC".IndexOf(letters[index]);
            return elements;
        }
    }
}
