/*
 * Combat formulas. ProtectionCoefficient turns a layer's fill into a coefficient, and
 * ResolveLayeredDamage uses such coefficients to pass a spell payload through barrier, walls and
 * demons as whole non-negative amounts. ResolveCastleRegeneration lets surviving demons restore
 * barrier and walls, capped at the HP each layer is missing. The element helpers compare
 * combinations by content or in order and flag the Flame/Ice and Barrier/Chaos pairs. The
 * serializable structs clamp negative inputs to zero in their constructors.
 */
using static SpellCaster;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class CombatMath
{
    public const float DefaultRepetitionFactor = 1.45f;
    public const float DefaultBarrierRegenerationRate = 0.2f;
    public const float DefaultWallsRegenerationRate = 0.05f;
    public const float DefaultBarrierToWallsFactor = 0.1f;

    /// <summary>
    /// Returns 1 (no protection) once the layer is gone, otherwise a value in [1/castleLevel, 1].
    /// Full layer at level 3: (100+1)/(100+1) = 1, giving 1/3. With 50/99 at level 2, remainingHp
    /// is 0.51 and the result is about 0.98. The +1 keeps the ratio above zero.
    /// </summary>
    public static float ProtectionCoefficient(int current, int maximum, int castleLevel)
    {
        if (current <= 0)
            return 1f;

        // A maximum of zero or less is treated as 1, and a current value above the maximum is
        // clamped, so an overfilled layer behaves as full.
        int safeMaximum = Mathf.Max(1, maximum);
        int safeLevel = Mathf.Max(1, castleLevel);
        float remainingHp = (Mathf.Clamp(current, 0, safeMaximum) + 1f) / (safeMaximum + 1f);
        return Mathf.Clamp(1f / (safeLevel * remainingHp), 1f / safeLevel, 1f);
    }

    public static float RepetitionMultiplier(int count, float factor = DefaultRepetitionFactor)
    {
        if (count <= 0)
            return 0f;

        // Count 1 gives 1, and each extra repetition multiplies by the factor, so count 3 with
        // 1.45 gives 2.1025.
        return Mathf.Pow(Mathf.Max(0f, factor), count - 1);
    }

    public static int HealingAmount(int maximumHp, int flameLevel, int defenseLevel, int elementCount = 2)
    {
        float flameMultiplier = Mathf.Pow(1.15f, Mathf.Max(1, flameLevel) - 1);
        float defenseMultiplier = Mathf.Pow(1.15f, Mathf.Max(1, defenseLevel) - 1);
        // All three factors are at least 1, so the coefficient below starts at one sixth and rises
        // toward 1.
        float combinationMultiplier = flameMultiplier * defenseMultiplier * RepetitionMultiplier(Mathf.Max(1, elementCount));
        // With both levels at 1 and two elements, the multiplier is 1.45 and the coefficient is 1
        // - 1/1.74 ≈ 0.425, so 200 max HP heals 86. A single element gives 1 - 1/1.2 ≈ 0.167,
        // which heals 34.
        float hpCoefficient = Mathf.Clamp01(1f - 1.0f / (1.2f * combinationMultiplier));
        return Mathf.CeilToInt(Mathf.Max(0, maximumHp) * hpCoefficient);
    }

    public static CastleDamageResult ResolveLayeredDamage(SpellPayload payload, float wallProtectionCoefficient, float barrierProtectionCoefficient)
    {
        float wallCoefficient = Mathf.Clamp01(wallProtectionCoefficient);
        float barrierCoefficient = Mathf.Clamp01(barrierProtectionCoefficient);
        // Barrier damage passes through unscaled. Walls damage is scaled by the barrier
        // coefficient, and demons damage by the walls coefficient times the barrier coefficient
        // squared. With walls 1 and barrier 0.5, 10 walls damage becomes 5 and 10 demons damage
        // becomes 2.5, rounded up to 3.
        int barrierDamage = Mathf.CeilToInt(payload.BarrierDamage);
        int wallsDamage = Mathf.CeilToInt(barrierCoefficient * payload.WallsDamage);
        int demonsDamage = Mathf.CeilToInt(wallCoefficient * barrierCoefficient * barrierCoefficient * payload.DemonsDamage);
        return new CastleDamageResult(barrierDamage, wallsDamage, demonsDamage);
    }

    public static CastleRegenerationResult ResolveCastleRegeneration(int wallsHp, int maxWallsHp, int barrierHp, int maxBarrierHp, int demonsCount, int maxDemonsCount, float barrierRegenerationRate = DefaultBarrierRegenerationRate, float wallsRegenerationRate = DefaultWallsRegenerationRate, float barrierToWallsFactor = DefaultBarrierToWallsFactor)
    {
        int safeMaxWalls = Mathf.Max(0, maxWallsHp);
        int safeMaxBarrier = Mathf.Max(0, maxBarrierHp);
        int safeWalls = Mathf.Clamp(wallsHp, 0, safeMaxWalls);
        int safeBarrier = Mathf.Clamp(barrierHp, 0, safeMaxBarrier);
        int safeMaxDemons = Mathf.Max(0, maxDemonsCount);
        int safeDemons = Mathf.Clamp(demonsCount, 0, safeMaxDemons);
        // With no demons, or no demon capacity, nothing regenerates.
        if (safeDemons == 0 || safeMaxDemons == 0)
            return new CastleRegenerationResult(0, 0);

        float demonMultiplier = (float)safeDemons / safeMaxDemons;
        // Barrier restoration grows with the current barrier, and walls restoration with current
        // walls times current barrier. An empty barrier therefore also stops the walls from
        // healing.
        float rawBarrierRestored = Mathf.Max(0f, barrierRegenerationRate) * safeBarrier * demonMultiplier;
        float rawWallsRestored = Mathf.Max(0f, wallsRegenerationRate) * safeWalls * Mathf.Max(0f, barrierToWallsFactor) * safeBarrier * demonMultiplier;
        // Take walls 100/200, barrier 50/100 and demons 5/10. The barrier gets 0.2 * 50 * 0.5 = 5.
        // The walls get 0.05 * 100 * 0.1 * 50 * 0.5 = 12.5, rounded up to 13. Each amount is
        // capped at the HP still missing.
        int barrierRestored = Mathf.Min(safeMaxBarrier - safeBarrier, CeilPositive(rawBarrierRestored));
        int wallsRestored = Mathf.Min(safeMaxWalls - safeWalls, CeilPositive(rawWallsRestored));
        return new CastleRegenerationResult(barrierRestored, wallsRestored);
    }

    static int CeilPositive(float value)
    {
        if (value <= 0f) return 0;
        if (value >= int.MaxValue) return int.MaxValue;
        return Mathf.CeilToInt(value);
    }

    public static bool SameCombination(IReadOnlyList<Element> first, IReadOnlyList<Element> second, bool orderMatters = false)
    {
        // Two null references, or the same list passed twice, count as equal.
        if (ReferenceEquals(first, second))
            return true;

        if (first == null || second == null || first.Count != second.Count)
            return false;

        if (orderMatters)
        {
            for (int index = 0; index < first.Count; index++)
            {
                if (first[index] != second[index])
                    return false;
            }

            return true;
        }

        // Counts each element up for the first list and down for the second; any non-zero count
        // means the contents differ. Indexing by the enum value requires Element's values to run
        // from 0 to its member count minus one.
        int[] counts = new int[Enum.GetValues(typeof(Element)).Length];
        for (int index = 0; index < first.Count; index++)
        {
            counts[(int)first[index]]++;
        }
        for (int index = 0; index < second.Count; index++)
        {
            counts[(int)second[index]]--;
        }

        for (int index = 0; index < counts.Length; index++)
        {
            if (counts[index] != 0)
                return false;
        }

        return true;
    }

    public static bool ContainsForbiddenPair(IReadOnlyList<Element> elements)
    {
        if (elements == null)
            return false;

        bool containsFlame = false;
        bool containsIce = false;
        bool containsBarrier = false;
        bool containsChaos = false;

        for (int index = 0; index < elements.Count; index++)
        {
            switch (elements[index])
            {
                case Element.Flame:
                    containsFlame = true;
                    break;
                case Element.Ice:
                    containsIce = true;
                    break;
                case Element.Barrier:
                    containsBarrier = true;
                    break;
                case Element.Chaos:
                    containsChaos = true;
                    break;
            }
        }

        // Other elements are ignored. For example, Flame, Chaos, Ice returns true through the
        // Flame and Ice pair.
        return (containsFlame && containsIce) || (containsBarrier && containsChaos);
    }
}

[Serializable]
public struct SpellPayload
{
    [SerializeField, Min(0f)] float barrierDamage;
    [SerializeField, Min(0f)] float wallsDamage;
    [SerializeField, Min(0f)] float demonsDamage;
    [SerializeField, Min(0f)] float playerBarrier;

    public float BarrierDamage => barrierDamage;
    public float WallsDamage => wallsDamage;
    public float DemonsDamage => demonsDamage;
    public float PlayerBarrier => playerBarrier;

    /// <summary>
    /// Negative values are stored as zero, so a constructed payload never carries negatives; a
    /// default struct holds all zeros.
    /// </summary>
    public SpellPayload(float barrierDamage, float wallsDamage, float demonsDamage, float playerBarrier = 0f)
    {
        this.barrierDamage = Mathf.Max(0f, barrierDamage);
        this.wallsDamage = Mathf.Max(0f, wallsDamage);
        this.demonsDamage = Mathf.Max(0f, demonsDamage);
        this.playerBarrier = Mathf.Max(0f, playerBarrier);
    }
}

[Serializable]
public struct CastleDamageResult
{
    [SerializeField, Min(0)] int barrierDamage;
    [SerializeField, Min(0)] int wallsDamage;
    [SerializeField, Min(0)] int demonsDamage;

    public int BarrierDamage => barrierDamage;
    public int WallsDamage => wallsDamage;
    public int DemonsDamage => demonsDamage;

    public CastleDamageResult(int barrierDamage, int wallsDamage, int demonsDamage)
    {
        this.barrierDamage = Mathf.Max(0, barrierDamage);
        this.wallsDamage = Mathf.Max(0, wallsDamage);
        this.demonsDamage = Mathf.Max(0, demonsDamage);
    }
}

[Serializable]
public struct CastleRegenerationResult
{
    [SerializeField, Min(0)] int barrierRestored;
    [SerializeField, Min(0)] int wallsRestored;

    public int BarrierRestored => barrierRestored;
    public int WallsRestored => wallsRestored;
    public bool HasChanges => barrierRestored > 0 || wallsRestored > 0;

    public CastleRegenerationResult(int barrierRestored, int wallsRestored)
    {
        this.barrierRestored = Mathf.Max(0, barrierRestored);
        this.wallsRestored = Mathf.Max(0, wallsRestored);
    }
}
