/*
 * Static formulas for castle battles. A battle number is clamped to 1..BattleCount, picks the
 * castle type and also serves as its level. Level and type then give the maximum walls, barrier
 * and demons. Each maximum is a power of the level times a per-type multiplier and
 * BuildingStrengthScale, rounded up by CeilSaturated into 0..int.MaxValue. Spell damage and attack
 * interval clamp cast ticks to the same MinimumCastTicks..MaximumCastTicks range.
 */
using UnityEngine;

public static class CastleProgressionMath
{
    public const int BattleCount = 10;
    public const float BuildingStrengthScale = 0.5f;
    public const int BaseAttack = 10;
    public const float AttackGrowthBase = 1.7f;
    public const float CastTickGrowthBase = 1.3f;
    public const int MinimumCastTicks = 2;
    public const int MaximumCastTicks = 6;
    public const int ProjectileTravelTicks = 3;
    public const int LevelOneExtraAttackIntervalTicks = 1;

    public enum AttackElement { Flame, Ice, Chaos }

    public static int NormalizeBattleNumber(int battleNumber)
    {
        return Mathf.Clamp(battleNumber, 1, BattleCount);
    }

    public static Castle.CastleType TypeForBattle(int battleNumber)
    {
        // Battles 1 and 4 give a cursed building; battles 2, 3, 6, 7 and 9 give a magic tower;
        // battles 5, 8 and 10 fall to the default castle. Battle 0 clamps to 1.
        switch (NormalizeBattleNumber(battleNumber))
        {
            case 1:
            case 4:
                return Castle.CastleType.CursedBuilding;
            case 2:
            case 3:
            case 6:
            case 7:
            case 9:
                return Castle.CastleType.MagicTower;
            default:
                return Castle.CastleType.Castle;
        }
    }

    public static int LevelForBattle(int battleNumber)
    {
        return NormalizeBattleNumber(battleNumber);
    }

    public static bool CanAttack(Castle.CastleType type)
    {
        return type == Castle.CastleType.MagicTower || type == Castle.CastleType.Castle;
    }

    public static float WallsMultiplier(Castle.CastleType type)
    {
        switch (type)
        {
            case Castle.CastleType.CursedBuilding: return 8f;
            case Castle.CastleType.MagicTower: return 5f;
            default: return 8f;
        }
    }

    public static float BarrierMultiplier(Castle.CastleType type)
    {
        switch (type)
        {
            case Castle.CastleType.CursedBuilding: return 10f;
            case Castle.CastleType.MagicTower: return 7f;
            default: return 7f;
        }
    }

    public static float DemonsMultiplier(Castle.CastleType type)
    {
        switch (type)
        {
            case Castle.CastleType.CursedBuilding: return 0f;
            case Castle.CastleType.MagicTower: return 0.1f;
            default: return 6f;
        }
    }

    public static int MaxWalls(int level, Castle.CastleType type)
    {
        float exponent = Mathf.Pow(Mathf.Max(1, level), 0.1f);
        // At level 1 the exponent is 1, so a cursed building gets 100 * 5 * 8 * 0.5 = 2000 walls
        // and a magic tower gets 1250. Higher levels raise both bases together.
        return CeilSaturated(Mathf.Pow(100f, exponent) * Mathf.Pow(5f, exponent) * WallsMultiplier(type) * BuildingStrengthScale);
    }

    public static int MaxBarrier(int level, Castle.CastleType type)
    {
        float exponent = Mathf.Pow(Mathf.Max(1, level), 0.3f);
        // At level 1 a cursed building gets 10 * 2 * 10 * 0.5 = 100 barrier, and a magic tower or
        // castle gets 70.
        return CeilSaturated(Mathf.Pow(10f, exponent) * Mathf.Pow(2f, exponent) * BarrierMultiplier(type) * BuildingStrengthScale);
    }

    public static int MaxDemons(int level, Castle.CastleType type)
    {
        // Level 1 gives 2^4 - 1 = 15, so a castle gets 45 demons, a magic tower gets 0.75 rounded
        // up to 1, and a cursed building gets 0.
        return CeilSaturated((Mathf.Pow(2f, Mathf.Max(1, level) + 3) - 1f) * DemonsMultiplier(type) * BuildingStrengthScale);
    }

    /// <summary>
    /// The basePerLevel argument is ignored; these overloads forward to the two-argument formulas.
    /// </summary>
    [System.Obsolete("Use formula-based MaxWalls(level, type).")]
    public static int MaxWalls(int basePerLevel, int level, Castle.CastleType type) => MaxWalls(level, type);

    [System.Obsolete("Use formula-based MaxBarrier(level, type).")]
    public static int MaxBarrier(int basePerLevel, int level, Castle.CastleType type) => MaxBarrier(level, type);

    [System.Obsolete("Use formula-based MaxDemons(level, type).")]
    public static int MaxDemons(int basePerLevel, int level, Castle.CastleType type) => MaxDemons(level, type);

    public static int AttackForLevel(int level)
    {
        int safeLevel = Mathf.Max(1, level);
        // Level 1 gives 5 * 1.7 = 8.5, rounded up to 9. Level 4 gives 5 * 1.7^2 = 14.45, rounded
        // up to 15. Levels below 1 count as 1.
        float rawAttack = BaseAttack * 0.5f * Mathf.Pow(AttackGrowthBase, Mathf.Sqrt(safeLevel));
        return rawAttack >= int.MaxValue ? int.MaxValue : Mathf.CeilToInt(rawAttack);
    }

    public static float PlayerHpDamageMultiplier(AttackElement element)
    {
        switch (element)
        {
            case AttackElement.Flame: return 5f;
            case AttackElement.Ice: return 3f;
            case AttackElement.Chaos: return 2f;
            default: return 1f;
        }
    }

    public static int SpellDamage(int baseDamage, int castTicks, AttackElement element)
    {
        int normalizedTicks = Mathf.Clamp(castTicks, MinimumCastTicks, MaximumCastTicks);
        // Ticks are clamped before the exponent is taken. A base of 10 cast for 3 ticks as Flame
        // gives 10 * 1.3^2 * 5 = 84.5, rounded up to 85.
        float raw = Mathf.Max(0, baseDamage)
            * Mathf.Pow(CastTickGrowthBase, normalizedTicks - 1)
            * PlayerHpDamageMultiplier(element);
        return raw >= int.MaxValue ? int.MaxValue : Mathf.CeilToInt(raw);
    }

    public static int AttackIntervalTicks(int level, int castTicks)
    {
        // Level 1 adds one tick, so a 3-tick cast repeats every 4 ticks at level 1 and every 3
        // ticks at any higher level.
        return Mathf.Clamp(castTicks, MinimumCastTicks, MaximumCastTicks) + (Mathf.Max(1, level) == 1 ? LevelOneExtraAttackIntervalTicks : 0);
    }

    static int CeilSaturated(float value)
    {
        if (value <= 0f) return 0;
        return value >= int.MaxValue ? int.MaxValue : Mathf.CeilToInt(value);
    }
}
