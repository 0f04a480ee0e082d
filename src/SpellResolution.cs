/*
 * Immutable outcome of resolving an element combination: a status, a kind, divine spell details
 * and a private copy of the combination. Instances come only from the three factories. Failed and
 * Generic fill in index 0, one projectile, coefficient 1 and no barrier destruction, while Divine
 * takes those values from a DivineSpellDefinition.
 */
using System;
using System.Collections.Generic;
using static SpellCaster;

public sealed class SpellResolution
{
    readonly Element[] combination;

    public SpellResolutionStatus Status { get; }
    public ResolvedSpellKind Kind { get; }
    public int DivineSpellIndex { get; }
    public int ProjectileCount { get; }
    public float BarrierElementCoefficient { get; }
    public bool DestroysCastleBarrier { get; }
    public IReadOnlyList<Element> Combination => combination;
    public bool IsSuccess => Status == SpellResolutionStatus.Success;

    SpellResolution(
        SpellResolutionStatus status,
        IReadOnlyList<Element> source,
        ResolvedSpellKind kind,
        int divineSpellIndex,
        int projectileCount,
        float barrierElementCoefficient,
        bool destroysCastleBarrier)
    {
        Status = status;
        Kind = kind;
        DivineSpellIndex = divineSpellIndex;
        // At least one projectile and a non-negative coefficient are enforced here, whatever the
        // definition holds.
        ProjectileCount = Math.Max(1, projectileCount);
        BarrierElementCoefficient = Math.Max(0f, barrierElementCoefficient);
        DestroysCastleBarrier = destroysCastleBarrier;
        // Copying keeps later changes to the caller's list out of this result, and a null
        // combination becomes an empty one.
        combination = source == null ? Array.Empty<Element>() : Copy(source);
    }

    public static SpellResolution Failed(SpellResolutionStatus status, IReadOnlyList<Element> combination)
    {
        return new SpellResolution(status, combination, ResolvedSpellKind.Generic, 0, 1, 1f, false);
    }

    public static SpellResolution Generic(IReadOnlyList<Element> combination)
    {
        return new SpellResolution(SpellResolutionStatus.Success, combination, ResolvedSpellKind.Generic, 0, 1, 1f, false);
    }

    public static SpellResolution Divine(IReadOnlyList<Element> combination, DivineSpellDefinition definition)
    {
        // A null definition throws as soon as its properties are read.
        return new SpellResolution(
            SpellResolutionStatus.Success,
            combination,
            ResolvedSpellKind.Divine,
            definition.Index,
            definition.ProjectileCount,
            definition.BarrierElementCoefficient,
            definition.DestroysCastleBarrier);
    }

    static Element[] Copy(IReadOnlyList<Element> source)
    {
        Element[] result = new Element[source.Count];
        for (int index = 0; index < source.Count; index++)
        {
            result[index] = source[index];
        }
        return result;
    }
}
