/*
 * Plays battles through the session's typed commands and checks the countdown, casts, castle
 * layers, barriers and pause against the objects the fight holds. Most tests start with
 * GameTest.EnterBattle, which boots a save at a battle and waits out the countdown. They then
 * drive the fight with "beat", "key" and "wait" commands, and with RunUntil, which steps frames
 * until a condition holds or the game time runs out. EnterBattleOneWithoutManaRegeneration zeroes
 * mana regeneration so mana moves only with presses, and it gathers every CombinationCast into a
 * list the tests read.
 */
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using Xunit;
using static SpellCaster;

namespace Tests
{
    /// <summary>
    /// A fight as the player plays it: the countdown, keys on beats, the castle, pause.
    /// </summary>
    public sealed class BattleTests : GameTest
    {
        [Fact]
        public void TheCountdownHoldsTheMetronomeAndTheCasterUntilItEnds()
        {
            PlayerPrefs.SetInt(BattleNumberKey, 1);
            Session.Boot();
            // PauseButton is pressed during the countdown, and the timeScale check below expects
            // it to have had no effect yet.
            Do("button btn_continue", "button btn_start_battle", "wait 1.5", "button PauseButton");

            Assert.Equal("2", Shown("start_ui/countdown_txt"));
            Assert.False(Find<PingPongMetronomeUI>().enabled);
            Assert.False(Find<SpellCaster>().enabled);
            Assert.Equal(1f, Time.timeScale);

            // 1.5 s and 2.7 s make the 4.2 s that EnterBattle waits, so by now the countdown is
            // over and start_ui is gone.
            Do("wait 2.7");
            Assert.True(Find<PingPongMetronomeUI>().enabled);
            Assert.True(Find<SpellCaster>().enabled);
            Assert.Null(GameObject.Find("start_ui"));
        }

        [Fact]
        public void FlameOnThreeBeatsCastsOneFlameX3SpellThatLowersTheCastleOnImpact()
        {
            List<IReadOnlyList<Element>> casts = EnterBattleOneWithoutManaRegeneration();
            Player player = Find<Player>();
            Castle castle = Find<Castle>();

            Do("beat", "key q", "beat", "key q", "beat", "key q");
            // Each accepted press costs 10 mana, so three presses of q leave MaxMana minus 30.
            Assert.Equal(player.MaxMana - 30, player.Mana);
            Assert.True(RunUntil(() => casts.Count > 0, 2f));
            Assert.Equal(Elements("FFF"), casts[0]);
            // The walls are still full when the cast is reported; the damage lands later, on
            // impact.
            Assert.Equal(castle.MaxWallsHp, castle.WallsHp);

            Assert.True(RunUntil(() => castle.WallsHp < castle.MaxWallsHp, 2f));
            // For example, the three flames give Attack times RepetitionMultiplier(3), rounded to
            // the nearest whole hp.
            int damage = Mathf.RoundToInt(player.Attack * CombatMath.RepetitionMultiplier(3));
            Assert.Equal(castle.MaxWallsHp - damage, castle.WallsHp);
            // RunUntil returns in the frame the walls change, so one more frame passes before the
            // hp text is compared.
            Engine.Step();
            Assert.Equal($"{castle.WallsHp}/{castle.MaxWallsHp}", Shown("txt_castle_hp_walls"));
            // The three presses made one combination, so only one cast was recorded.
            Assert.Single(casts);
        }

        [Fact]
        public void APressOutsideTheHitZoneIsRefusedAndFlameWithIceIsBlocked()
        {
            List<IReadOnlyList<Element>> casts = EnterBattleOneWithoutManaRegeneration();
            Player player = Find<Player>();
            Castle castle = Find<Castle>();

            // The press comes 0.3 s after the beat, outside the hit zone, so no mana is spent and
            // nothing is added to the combination.
            Do("beat", "wait 0.3", "key q");
            Assert.Equal(player.MaxMana, player.Mana);
            Assert.Empty(Find<SpellCaster>().CurrentCombination);

            // q then w give flame then ice. Both presses cost 10 mana each, but the pair is
            // blocked, so nothing is cast and the walls stay full.
            Do("beat", "key q", "beat", "key w", "wait 3");
            Assert.Equal(player.MaxMana - 20, player.Mana);
            Assert.Empty(casts);
            Assert.Equal(castle.MaxWallsHp, castle.WallsHp);
        }

        /// <summary>
        /// Mana counts only what presses spend; the combinations cast are listed as they go.
        /// </summary>
        private List<IReadOnlyList<Element>> EnterBattleOneWithoutManaRegeneration()
        {
            EnterBattle(1);
            // The field is set by its name, so renaming manaRegenerationPerSecond in Player would
            // break this helper.
            Engine.SetField(Find<Player>(), "manaRegenerationPerSecond", 0f);
            var casts = new List<IReadOnlyList<Element>>();
            Find<SpellCaster>().CombinationCast += casts.Add;
            return casts;
        }

        [Fact]
        public void BarrierThenFlameHeals()
        {
            EnterBattle(1);
            Player player = Find<Player>();
            // The damage leaves the player room below MaxHp, so a heal can show as a rise in Hp.
            player.TakeDamage(150);

            // e then q give barrier then flame, the sequence that RuleTests finds as the Heal
            // recipe.
            Do("beat", "key e", "beat", "key q");
            int previous = player.Hp;
            int largestRise = 0;
            // The condition always returns false, so RunUntil runs the full 3 s and records the
            // largest rise in a single frame. The heal is expected to land in one frame, with
            // exactly HealingAmount.
            RunUntil(() =>
            {
                largestRise = Mathf.Max(largestRise, player.Hp - previous);
                previous = player.Hp;
                return false;
            }, 3f);

            Assert.Equal(CombatMath.HealingAmount(player.MaxHp, player.FireLevel, player.DefenseLevel), largestRise);
        }

        [Fact]
        public void ABarrierAloneAbsorbsACastleStrike()
        {
            EnterBattle(2);
            Player player = Find<Player>();

            Do("beat", "key e");
            Assert.True(RunUntil(() => player.Barrier > 0, 3f));
            int barrier = player.Barrier;
            int hp = player.Hp;

            // The castle's strike is awaited for up to 15 s. It must empty the barrier completely
            // and still reach Hp.
            Assert.True(RunUntil(() => player.Barrier < barrier, 15f));
            Assert.Equal(0, player.Barrier);
            Assert.True(player.Hp < hp);
        }

        [Fact]
        public void AMagicTowerRegeneratesAndStrikesThePlayerOnBeats()
        {
            EnterBattle(2);
            Castle castle = Find<Castle>();
            Player player = Find<Player>();
            Assert.Equal(Castle.CastleType.MagicTower, castle.Type);
            Assert.Equal(2, castle.Level);

            // Only the first part of the payload is non-zero, so only the barrier is damaged,
            // leaving room for it to regenerate on the next beat.
            castle.ApplyDamage(new SpellPayload(30f, 0f, 0f));
            int damagedBarrier = castle.BarrierHp;
            Do("beat", "wait 0.1");
            Assert.True(castle.BarrierHp > damagedBarrier);

            Assert.True(RunUntil(() => player.Hp < player.MaxHp, 15f));
        }

        [Fact]
        public void PauseHoldsTheBattleUntilResumeAndMainMenuEndsIt()
        {
            EnterBattle(2);
            Player player = Find<Player>();
            PingPongMetronomeUI metronome = Find<PingPongMetronomeUI>();
            int beats = 0;
            // beats counts CenterReached events, so a paused metronome shows as 0.
            metronome.CenterReached += tick => beats++;

            // 15 s of pause is as long as the strike wait in the other tests, yet no beat passes
            // and Hp stays full.
            Do("button PauseButton", "wait 15");
            Assert.Contains("paused: yes", Session.Show());
            Assert.NotNull(GameObject.Find("pause_ui"));
            Assert.Equal(0, beats);
            Assert.Equal(player.MaxHp, player.Hp);

            Do("button pause_ui/btn_resume");
            Assert.Equal(1f, Time.timeScale);
            Assert.Null(GameObject.Find("pause_ui"));
            Do("beat", "wait 0.1");
            Assert.Equal(1, beats);

            // Leaving through the pause menu must restore timeScale to 1 for the menu.
            Do("button PauseButton", "button pause_ui/btn_main_menu");
            Assert.Equal("MainMenu", SceneName);
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
