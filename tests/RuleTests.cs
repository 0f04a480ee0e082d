/*
 * Checks the game's rule classes directly, without scenes: spell resolution, combat and protection
 * math, castle progression, player progression, upgrades, divine spells and the volume settings.
 * The tests call static methods with small hand-picked inputs and compare exact results. Among
 * them are edge values such as empty lists, null, negative experience and int.MaxValue. Each test
 * still starts from GameTest's reset world, which matters where PlayerProgression or PlayerPrefs
 * change.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the jobs rest on, grouped by the class that holds them.
    /// </summary>
    public sealed class RuleTests : GameTest
    {
        [Theory]
        [InlineData("", SpellResolutionStatus.EmptyCombination)]
        [InlineData("FFFFFFFFFFFFF", SpellResolutionStatus.CombinationTooLong)]
        [InlineData("FIF", SpellResolutionStatus.ForbiddenCombination)]
        [InlineData("ICFC", SpellResolutionStatus.DivineSpellLocked)]
        [InlineData("FFCC", SpellResolutionStatus.Success)]
        public void SpellResolverReportsEachStatus(string combination, SpellResolutionStatus expected)
        {
            SpellResolution resolution = SpellResolver.Resolve(Elements(combination), index => index != 1);

            Assert.Equal(expected, resolution.Status);
            Assert.Equal(ResolvedSpellKind.Generic, resolution.Kind);
        }

        [Fact]
        public void SpellResolverGivesAnUnlockedDivineSpellDespiteItsForbiddenPairs()
        {
            // BFCIC holds a forbidden pair, yet once spell 4 is unlocked it resolves as that
            // divine spell and also destroys the castle barrier. With a null unlock check, the
            // same combination is reported locked.
            SpellResolution resolution = SpellResolver.Resolve(Elements("BFCIC"), index => index == 4);
            Assert.Equal(ResolvedSpellKind.Divine, resolution.Kind);
            Assert.Equal(4, resolution.DivineSpellIndex);
            Assert.True(resolution.DestroysCastleBarrier);
            Assert.Equal(SpellResolutionStatus.DivineSpellLocked, SpellResolver.Resolve(Elements("BFCIC"), null).Status);
        }

        [Fact]
        public void ProtectionRisesWithLevelAndFallsAwayWithTheLayer()
        {
            // A full layer at level 3 keeps 1/3 of the damage. A layer just under half, 49 of 99,
            // gives no protection at level 2, and an empty layer gives none at any level.
            Assert.Equal(1f / 3f, CombatMath.ProtectionCoefficient(100, 100, 3), 5);
            Assert.Equal(1f, CombatMath.ProtectionCoefficient(49, 99, 2), 5);
            Assert.Equal(1f, CombatMath.ProtectionCoefficient(0, 100, 10));
        }

        [Fact]
        public void LayeredDamageScalesInnerLayersByTheOuterProtection()
        {
            // The barrier's 7.2 becomes 8, so barrier damage rounds up. The 40 sent at the walls
            // and demons come out as 20 and 10, reduced by the protection of the layers outside
            // them.
            CastleDamageResult result = CombatMath.ResolveLayeredDamage(new SpellPayload(7.2f, 40f, 40f), 1f, 0.5f);

            Assert.Equal(8, result.BarrierDamage);
            Assert.Equal(20, result.WallsDamage);
            Assert.Equal(10, result.DemonsDamage);
        }

        [Fact]
        public void RegenerationNeedsDemonsAndIsCappedAtTheMissingHp()
        {
            // Without demons nothing comes back, though both layers are at half. The capped case
            // restores only 1, the hp missing from 99 of 100, even with 10 demons.
            CastleRegenerationResult none = CombatMath.ResolveCastleRegeneration(50, 100, 50, 100, 0, 10);
            CastleRegenerationResult barrier = CombatMath.ResolveCastleRegeneration(100, 100, 50, 100, 5, 10);
            CastleRegenerationResult walls = CombatMath.ResolveCastleRegeneration(50, 100, 10, 100, 10, 10);
            CastleRegenerationResult capped = CombatMath.ResolveCastleRegeneration(100, 100, 99, 100, 10, 10);

            Assert.False(none.HasChanges);
            Assert.Equal((5, 0), (barrier.BarrierRestored, barrier.WallsRestored));
            Assert.Equal((2, 3), (walls.BarrierRestored, walls.WallsRestored));
            Assert.Equal(1, capped.BarrierRestored);
        }

        [Theory]
        [InlineData("IFC", true)]
        [InlineData("CB", true)]
        [InlineData("FBFB", false)]
        [InlineData("", false)]
        public void ForbiddenPairsCountAnywhereInTheList(string combination, bool forbidden)
        {
            // Flame with ice and chaos with barrier count as forbidden, while flame with barrier
            // does not. An empty list has no pair.
            Assert.Equal(forbidden, CombatMath.ContainsForbiddenPair(Elements(combination)));
        }

        [Fact]
        public void CombinationsCompareAsMultisetsUnlessOrderMatters()
        {
            // By default, order is ignored but counts matter, so FFI differs from FII. Null
            // matches only null, not an empty list.
            Assert.True(CombatMath.SameCombination(Elements("FIC"), Elements("CFI")));
            Assert.False(CombatMath.SameCombination(Elements("FIC"), Elements("CFI"), orderMatters: true));
            Assert.False(CombatMath.SameCombination(Elements("FFI"), Elements("FII")));
            Assert.True(CombatMath.SameCombination(null, null));
            Assert.False(CombatMath.SameCombination(null, Elements("")));
        }

        [Fact]
        public void RecipesMatchOnlyTheExactSequenceSoRepeatsFallToTheRepeatedElementSpell()
        {
            // Recipes are read from a SpellCaster component, so one is added to a new GameObject.
            SpellCaster caster = new GameObject("caster").AddComponent<SpellCaster>();

            // Only the exact sequence matches. F finds its recipe and FF finds none, and BF is the
            // Heal recipe while FB is not.
            Assert.Equal("Пламя", caster.FindRecipe(Elements("F")).SpellName);
            Assert.Null(caster.FindRecipe(Elements("FF")));
            Assert.Equal(SpellRecipe.EffectType.Heal, caster.FindRecipe(Elements("BF")).Effect);
            Assert.Null(caster.FindRecipe(Elements("FB")));
        }

        [Theory]
        [InlineData(189, 2)]
        [InlineData(190, 3)]
        [InlineData(-5, 1)]
        [InlineData(int.MaxValue, 10)]
        public void PlayerLevelsFollowTheExperienceThresholds(int experience, int level)
        {
            // 190 experience is where level 3 begins. Negative experience stays at level 1, and
            // int.MaxValue stops at level 10 without overflowing.
            Assert.Equal(level, ProgressionMath.PlayerLevelForExperience(experience));
        }

        [Fact]
        public void PointsAttackAndTheLastLevelFollowThePlayerLevel()
        {
            // Level 1 has no points and level 4 has 9. Even level 99 gives a finite 54, and at
            // level 10 no more experience is needed.
            Assert.Equal(0, ProgressionMath.TotalUpgradePointsForLevel(1));
            Assert.Equal(9, ProgressionMath.TotalUpgradePointsForLevel(4));
            Assert.Equal(54, ProgressionMath.TotalUpgradePointsForLevel(99));
            Assert.Equal(16, ProgressionMath.AttackForLevel(4));
            Assert.Equal(0, ProgressionMath.ExperienceToNextLevel(10));
            Assert.Equal(20, ProgressionMath.ExperienceRewardForCastleLevel(1));
        }

        [Theory]
        [InlineData(0, Castle.CastleType.CursedBuilding)]
        [InlineData(4, Castle.CastleType.CursedBuilding)]
        [InlineData(7, Castle.CastleType.MagicTower)]
        [InlineData(8, Castle.CastleType.Castle)]
        [InlineData(11, Castle.CastleType.Castle)]
        public void BattlesMapToBuildingTypes(int battle, Castle.CastleType type)
        {
            // Battle 0, below the range, maps to the first building type, and 11, past the range,
            // maps to the castle.
            Assert.Equal(type, CastleProgressionMath.TypeForBattle(battle));
        }

        [Fact]
        public void BuildingStrengthFollowsTypeAndLevelAndSaturates()
        {
            // Strength depends on type as well as level: a level 1 castle has 2000 walls where a
            // tower has 1250. A level 5 cursed building has no demons. At int.MaxValue, the walls
            // saturate instead of wrapping.
            Assert.Equal(2000, CastleProgressionMath.MaxWalls(1, Castle.CastleType.Castle));
            Assert.Equal(1250, CastleProgressionMath.MaxWalls(1, Castle.CastleType.MagicTower));
            Assert.Equal(100, CastleProgressionMath.MaxBarrier(1, Castle.CastleType.CursedBuilding));
            Assert.Equal(45, CastleProgressionMath.MaxDemons(1, Castle.CastleType.Castle));
            Assert.Equal(1, CastleProgressionMath.MaxDemons(1, Castle.CastleType.MagicTower));
            Assert.Equal(0, CastleProgressionMath.MaxDemons(5, Castle.CastleType.CursedBuilding));
            Assert.Equal(int.MaxValue, CastleProgressionMath.MaxWalls(int.MaxValue, Castle.CastleType.Castle));
        }

        [Fact]
        public void CastleAttacksClampTheirCastTicks()
        {
            Assert.Equal(9, CastleProgressionMath.AttackForLevel(1));
            // A flame cast at tick 0 deals the same as at tick 2, and an ice cast at tick 9 deals
            // the same as at tick 6, so the tick is clamped into a range before damage is worked
            // out.
            Assert.Equal(65, CastleProgressionMath.SpellDamage(10, 2, CastleProgressionMath.AttackElement.Flame));
            Assert.Equal(65, CastleProgressionMath.SpellDamage(10, 0, CastleProgressionMath.AttackElement.Flame));
            Assert.Equal(CastleProgressionMath.SpellDamage(10, 6, CastleProgressionMath.AttackElement.Ice), CastleProgressionMath.SpellDamage(10, 9, CastleProgressionMath.AttackElement.Ice));
            Assert.Equal(4, CastleProgressionMath.AttackIntervalTicks(1, 3));
            Assert.Equal(6, CastleProgressionMath.AttackIntervalTicks(2, 9));
            // Cursed buildings never attack.
            Assert.False(CastleProgressionMath.CanAttack(Castle.CastleType.CursedBuilding));
        }

        [Fact]
        public void UpgradesCostAPointEachAndStopAtTheirMaximum()
        {
            // A fresh game has no points, so any upgrade is refused.
            Assert.False(PlayerProgression.TryUpgrade(UpgradeTrack.Hp));

            PlayerProgression.AddExperience(ProgressionMath.TotalExperienceForLevel(4));
            Assert.Equal(9, PlayerProgression.AvailablePoints);
            // Four points take ice from 1 to its maximum of 5. The fifth try is refused and leaves
            // 9 − 4 = 5 points.
            for (int upgrade = 0; upgrade < 4; upgrade++)
                Assert.True(PlayerProgression.TryUpgrade(UpgradeTrack.Ice));

            Assert.False(PlayerProgression.TryUpgrade(UpgradeTrack.Ice));
            Assert.Equal(5, PlayerProgression.GetUpgradeLevel(UpgradeTrack.Ice));
            Assert.Equal(5, PlayerProgression.AvailablePoints);
        }

        [Fact]
        public void DivineSpellsUnlockInOrderForTheirCost()
        {
            PlayerProgression.AddExperience(ProgressionMath.TotalExperienceForLevel(4));

            // Spell 2 needs spell 1 first. Together the two cost 7 of the 9 points, leaving 2,
            // which is not enough for spell 3. Spell 9 costs 10, and index 0 is never unlocked.
            Assert.False(PlayerProgression.TryUnlockDivineSpell(2));
            Assert.True(PlayerProgression.TryUnlockDivineSpell(1));
            Assert.True(PlayerProgression.TryUnlockDivineSpell(2));
            Assert.Equal(2, PlayerProgression.AvailablePoints);
            Assert.False(PlayerProgression.CanUnlockDivineSpell(3));
            Assert.Equal(10, PlayerProgression.GetDivineSpellCost(9));
            Assert.False(PlayerProgression.IsDivineSpellUnlocked(0));
        }

        [Fact]
        public void ANewGameClearsLevelExperienceAndBuild()
        {
            PlayerProgression.AddExperience(ProgressionMath.TotalExperienceForLevel(4));
            PlayerProgression.TryUpgrade(UpgradeTrack.Chaos);
            PlayerProgression.TryUnlockDivineSpell(1);

            PlayerProgression.StartNewGame();

            Assert.Equal((1, 0, 0), (PlayerProgression.PlayerLevel, PlayerProgression.Experience, PlayerProgression.SpentPoints));
            // After the reset, adding zero experience reports false.
            Assert.False(PlayerProgression.AddExperience(0));
        }

        [Fact]
        public void VolumeFallsBackToTheLegacyKeyAndIsClamped()
        {
            // With no master key saved, the legacy music key is read and clamped, so 15 gives 9. A
            // saved master key of −3 takes over from it and clamps to 0.
            PlayerPrefs.SetInt("audio.music-volume-step", 15);
            Assert.Equal(9, GameAudioSettings.VolumeStep);
            PlayerPrefs.SetInt("audio.music-volume-step", 4);
            Assert.Equal(4, GameAudioSettings.VolumeStep);
            PlayerPrefs.SetInt("audio.master-volume-step", -3);
            Assert.Equal(0, GameAudioSettings.VolumeStep);

            var heard = new List<float>();
            GameAudioSettings.VolumeChanged += heard.Add;
            // A request of 12 is clamped to 9. VolumeChanged fires once, with 1, the full 9/9
            // volume.
            GameAudioSettings.SetVolumeStep(12);
            GameAudioSettings.VolumeChanged -= heard.Add;
            Assert.Equal(new[] { 1f }, heard);
            Assert.Equal(9, GameAudioSettings.VolumeStep);
        }

        [Fact]
        public void TheVolumeBarPicksTheNearestOfNinePointsAndMutesFromStepOne()
        {
            // 85 is nearest 80, index 2. At 20, halfway between 0 and 40, the lower index wins.
            // With eleven points, 1000 still gives index 8, as the bar has nine. An empty list
            // gives 0.
            Assert.Equal(2, GameVolumeControl.ClosestPointIndex(85f, new[] { 0f, 40f, 80f, 120f }));
            Assert.Equal(0, GameVolumeControl.ClosestPointIndex(20f, new[] { 0f, 40f }));
            Assert.Equal(8, GameVolumeControl.ClosestPointIndex(1000f, new[] { 0f, 40f, 80f, 120f, 160f, 200f, 240f, 280f, 320f, 360f, 400f }));
            Assert.Equal(0, GameVolumeControl.ClosestPointIndex(5f, new float[0]));

            // The requested step is the point index plus 1, up to 9, except that index 0 from step
            // 1 mutes. Index 0 from step 0 turns the sound back on at step 1.
            Assert.Equal(0, GameVolumeControl.GetRequestedStep(0, 1));
            Assert.Equal(1, GameVolumeControl.GetRequestedStep(0, 0));
            Assert.Equal(5, GameVolumeControl.GetRequestedStep(4, 1));
            Assert.Equal(9, GameVolumeControl.GetRequestedStep(20, 3));
        }
    }
}
