/*
 * Player progression formulas for attack, maximum mana and HP, HP regeneration, upgrade points and
 * experience, plus castle experience rewards and beat rates. Player levels are clamped to
 * 1..MaxPlayerLevel. The experience functions build on each other: ExperienceToNextLevel reads the
 * threshold table, TotalExperienceForLevel sums it, and PlayerLevelForExperience searches those
 * totals.
 */
using UnityEngine;

public static class ProgressionMath
{
    public const int MaxPlayerLevel = 10;
    public const int BaseMana = 100;
    public const float ManaExponent = 0.3f;
    public const int BaseHp = 200;
    public const float HpExponent = 0.15f;
    public const float HpRegenerationRatePerTick = 0.08f;
    public const int BaseAttack = 10;
    public const float AttackGrowthBase = 1.25f;

    static readonly int[] ExperienceThresholds =
    {
        50, 140, 400, 1000, 3000, 7000, 14000, 30000, 55000
    };

    public static int ClampPlayerLevel(int level)
    {
        return Mathf.Clamp(level, 1, MaxPlayerLevel);
    }

    public static int AttackForLevel(int level, int baseAttack = BaseAttack, float growthBase = AttackGrowthBase)
    {
        int normalizedLevel = ClampPlayerLevel(level);
        // Level 1 gives 10 * 1.25 = 12.5, rounded up to 13. Level 4 gives 10 * 1.25^2 = 15.625,
        // rounded up to 16.
        return Mathf.CeilToInt(Mathf.Max(0, baseAttack) * Mathf.Pow(Mathf.Max(0f, growthBase), Mathf.Sqrt(normalizedLevel)));
    }

    public static int MaxManaForLevel(int level, int baseMana = BaseMana, float exponent = ManaExponent)
    {
        float multiplier = Mathf.Pow(ClampPlayerLevel(level), Mathf.Max(0f, exponent));
        // The level-driven multiplier becomes the exponent of the base. Level 1 gives 100 mana;
        // level 10 raises 100 to about 1.995, roughly 9,800.
        return Mathf.CeilToInt(Mathf.Pow(Mathf.Max(0, baseMana), multiplier));
    }

    public static int MaxHpForUpgradeLevel(int hpLevel, int baseHp = BaseHp, float exponent = HpExponent)
    {
        float multiplier = Mathf.Pow(Mathf.Clamp(hpLevel, 1, PlayerProgression.MaxHpLevel), Mathf.Max(0f, exponent));
        return Mathf.CeilToInt(Mathf.Pow(Mathf.Max(1, baseHp), multiplier));
    }

    public static int HpRegenerationPerTick(int maximumHp, float regenerationRate = HpRegenerationRatePerTick)
    {
        return Mathf.CeilToInt(Mathf.Max(0, maximumHp) * Mathf.Max(0f, regenerationRate));
    }

    public static int TotalUpgradePointsForLevel(int level)
    {
        int normalizedLevel = ClampPlayerLevel(level);
        // Triangular number minus one: level 1 gives 0 points and level 4 gives 10 - 1 = 9.
        return normalizedLevel * (normalizedLevel + 1) / 2 - 1;
    }

    public static int ExperienceToNextLevel(int level)
    {
        int normalizedLevel = ClampPlayerLevel(level);
        // The table holds one entry for each level from 1 to 9, so level 1 needs 50 and level 10
        // needs 0.
        return normalizedLevel >= MaxPlayerLevel ? 0 : ExperienceThresholds[normalizedLevel - 1];
    }

    public static int TotalExperienceForLevel(int level)
    {
        int normalizedLevel = ClampPlayerLevel(level);
        int total = 0;
        for (int value = 1; value < normalizedLevel; value++)
        {
            total += ExperienceToNextLevel(value);
        }
        return total;
    }

    public static int PlayerLevelForExperience(int totalExperience)
    {
        int remainingExperience = Mathf.Max(0, totalExperience);
        int level = 1;
        // For example, 200 experience reaches level 2 (total 50) and level 3 (total 190) but not
        // level 4 (total 590), so the result is 3.
        while (level < MaxPlayerLevel && remainingExperience >= TotalExperienceForLevel(level + 1))
        {
            level++;
        }
        return level;
    }

    public static int ExperienceRewardForCastleLevel(int castleLevel)
    {
        int level = Mathf.Max(1, castleLevel);
        // Level 1 gives 1.4^2 * 10 = 19.6, rounded up to 20. Level 4 gives 1.4^5 * 100 ≈ 537.8,
        // rounded up to 538.
        return Mathf.CeilToInt(Mathf.Pow(1.4f, level + 1) * Mathf.Pow(10f, Mathf.Sqrt(level)));
    }

    public static float BeatsPerMinuteForCastleLevel(int castleLevel, float baseBpm, float bpmPerLevel, float maximumBpm)
    {
        int level = Mathf.Max(1, castleLevel);
        // Linear growth capped by maximumBpm. A base of 100, 5 per level and a cap of 120 give 110
        // at level 3 and 120 at level 10.
        float result = Mathf.Max(1f, baseBpm) + (level - 1) * Mathf.Max(0f, bpmPerLevel);
        return Mathf.Min(result, Mathf.Max(1f, maximumBpm));
    }
}
