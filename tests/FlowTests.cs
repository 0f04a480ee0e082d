/*
 * Drives the game from boot through the menus, the prologue, fights, rewards, death and the final
 * cutscene, checking scene names, music, saved progression and the volume bar. Each test seeds
 * preferences or progression first, then calls Session.Boot or EnterBattle and advances with typed
 * commands and Engine.Step. A scene asked for in one frame appears a frame later, so tests step
 * twice after a death.
 */
using System.IO;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Boot, the menus, the cutscenes, music, volume and the way between the fights.
    /// </summary>
    public sealed class FlowTests : GameTest
    {
        [Fact]
        public void BootLoadsTheMainMenuWithMenuMusicAndTheSavedVolume()
        {
            PlayerPrefs.SetInt("audio.master-volume-step", 3);

            Session.Boot();

            // Saved step 3 of 9 gives a master volume of 3/9.
            Assert.Equal(3f / 9f, AudioListener.volume, 4);
            Assert.Equal("MainMenu", SceneName);
            Assert.Same(Library.Menu, Music.clip);
            Assert.True(Music.loop);
        }

        [Fact]
        public void NewGameResetsProgressionAndThePrologueLeadsToBattleOne()
        {
            // The progress seeded here is what btn_new_game must clear back to level 1.
            PlayerProgression.AddExperience(1000);
            PlayerPrefs.SetInt(BattleNumberKey, 4);
            Session.Boot();

            Do("button btn_new_game", "wait 0.5");
            // The full caption is read from the text component, while Shown gives what is visible.
            // 0.5 s in, the two still differ, and the click makes them equal, finishing the
            // reveal.
            string caption = GameObject.Find("story_txt").GetComponent<TMPro.TMP_Text>().text;

            Assert.Equal("Prologue", SceneName);
            Assert.Equal(1, PlayerProgression.PlayerLevel);
            Assert.NotEqual(caption, Shown("story_txt"));
            Do("click");
            Assert.Equal(caption, Shown("story_txt"));
            Do("click");
            // A click on a finished caption moves to the next one.
            Assert.NotEqual(caption, GameObject.Find("story_txt").GetComponent<TMPro.TMP_Text>().text);
            Do("click", "click", "click", "click");
            // The last click is seen in this frame's Update, and the battle loads in the next.
            Engine.Step();
            Assert.Equal("Battle", SceneName);
            Assert.Equal(1, SceneFlowController.Instance.CurrentBattleNumber);
        }

        [Fact]
        public void ContinueAndMusicFollowTheSavedBattleNumber()
        {
            PlayerPrefs.SetInt(BattleNumberKey, 5);
            Session.Boot();

            // A save at battle 5 continues into the upgrade menu, not straight into the fight.
            Do("button btn_continue");
            Assert.Equal("UpgradeMenu", SceneName);
            Assert.Same(Library.UpgradeMenu, Music.clip);

            Do("button btn_start_battle");
            Assert.Equal(5, SceneFlowController.Instance.CurrentBattleNumber);
            // Battle 5 plays the BattleTwo track, so battle music is chosen by more than the
            // battle number alone.
            Assert.Same(Library.BattleTwo, Music.clip);

            Find<Player>().TakeDamage(10000);
            // The death is seen in this frame's Update, and its scene loads in the next.
            Engine.Step();
            Engine.Step();
            Assert.Same(Library.GameOver, Music.clip);
            // The game-over track plays once rather than looping.
            Assert.False(Music.loop);
        }

        [Fact]
        public void DeathPlaysItsFramesAndReturnsToTheMainMenu()
        {
            EnterBattle(1);

            Find<Player>().TakeDamage(10000);
            // The death is seen in this frame's Update, and its scene loads in the next.
            Engine.Step();
            Engine.Step();
            Assert.Equal("Death", SceneName);

            // 0.55 s into the death scene, frame 6 is shown, and 0.8 s more (1.35 s in all) ends
            // it in the main menu.
            Do("wait 0.55");
            Assert.Equal("death_frame_6", Find<DeathCutscenePlayer>().GetComponent<Image>().sprite.name);
            Do("wait 0.8");
            Assert.Equal("MainMenu", SceneName);
        }

        [Fact]
        public void WinningGrantsExperienceOnceAndCollectingOpensTheUpgradeMenuUnpausedForTheNextBattle()
        {
            EnterBattle(1);
            Castle castle = Find<Castle>();

            // Collecting before the castle falls changes nothing; the scene is still Battle a
            // frame later.
            SceneFlowController.Instance.CollectReward();
            Engine.Step();
            Assert.Equal("Battle", SceneName);

            // A payload of 1e9 on every layer brings the castle down in one hit, and the reward is
            // granted in the next frame.
            castle.ApplyDamage(new SpellPayload(1e9f, 1e9f, 1e9f));
            Engine.Step();
            int reward = castle.ExperienceReward;
            Assert.Equal(reward, PlayerProgression.Experience);
            // A pause opened after the win ends with the battle.
            Do("button PauseButton", "button reward_ui/btn_collect_reward");
            Assert.Equal("UpgradeMenu", SceneName);
            // Experience still equals one reward after collecting, so the win is not counted
            // twice.
            Assert.Equal(reward, PlayerProgression.Experience);
            Assert.Contains("paused: no", Session.Show());
            Assert.Equal(2, SceneFlowController.Instance.CurrentBattleNumber);
        }

        [Fact]
        public void TheNextFightStartsAtOnceAndTheTenthVictoryEndsInTheFinalCutscene()
        {
            EnterBattle(9);

            Find<Castle>().ApplyDamage(new SpellPayload(1e9f, 1e9f, 1e9f));
            // btn_next_fight skips the upgrade menu and opens battle 10 at once, with its own 4.2
            // s countdown.
            Do("wait 0.1", "button reward_ui/btn_next_fight");
            Assert.Equal("Battle", SceneName);
            Assert.Equal(10, SceneFlowController.Instance.CurrentBattleNumber);

            Do("wait 4.2");
            Find<Castle>().ApplyDamage(new SpellPayload(1e9f, 1e9f, 1e9f));
            Do("wait 0.1", "button reward_ui/btn_next_fight");
            Assert.Equal("FinalCutscene", SceneName);

            // Clicks do not end the final cutscene. It is still running 5.5 s after it started and
            // has returned to the menu after 6.5 s.
            Do("wait 0.5", "click", "click", "click", "click", "wait 5");
            Assert.Equal("FinalCutscene", SceneName);
            Do("wait 1");
            Assert.Equal("MainMenu", SceneName);
        }

        [Fact]
        public void UpgradeButtonsSpendPointsAndDivineSpellsUnlockOnlyInOrder()
        {
            PlayerProgression.AddExperience(ProgressionMath.TotalExperienceForLevel(3));
            Session.Boot();
            Do("button btn_continue");
            // Level 3 gives 5 upgrade points.
            Assert.Equal("5", Shown("points_update"));

            Do("button up_flame");
            // Flame starts at level 1, and one point raises it to 2.
            Assert.Equal(2, PlayerProgression.GetUpgradeLevel(UpgradeTrack.Flame));
            Assert.Equal("4", Shown("points_update"));

            // Spell 2 is refused while spell 1 is locked. Spell 1 costs 2, which leaves 2 points.
            Do("button super_spell_2/unlock_spell", "button super_spell_1/unlock_spell");
            Assert.False(PlayerProgression.IsDivineSpellUnlocked(2));
            Assert.True(PlayerProgression.IsDivineSpellUnlocked(1));

            // up_ice and up_chaos spend the last 2 points, so up_defense stays at 1 and its button
            // turns non-interactable.
            Do("button up_ice", "button up_chaos", "button up_defense");
            Assert.Equal(1, PlayerProgression.GetUpgradeLevel(UpgradeTrack.Defense));
            Assert.Equal("0", Shown("points_update"));
            Assert.Contains("[up_defense] not interactable", Session.Show());
        }

        [Fact]
        public void TheVolumeBarSetsAndSavesTheStepAndItsFirstPointMutesFromStepOne()
        {
            Session.Boot();
            Do("button btn_new_game");

            // 85 is nearest the third point of the bar, so the step is 3. It is written to the
            // preferences file, and points up to point_3 light.
            Do("point volume_bar 85");
            Assert.Equal(3f / 9f, AudioListener.volume, 4);
            Assert.Contains("\"audio.master-volume-step\": 3", File.ReadAllText(PreferencesFile));
            Assert.NotNull(GameObject.Find("point_3/on"));
            Assert.Null(GameObject.Find("point_4/on"));

            // A first-point press from step 3 lowers the step to 1; a second one, from step 1,
            // mutes.
            Do("point volume_bar 0");
            Assert.Equal(1, GameAudioSettings.VolumeStep);
            Do("point volume_bar 0");
            Assert.Equal(0f, AudioListener.volume);
        }
    }
}
