/*
 * Immutable description of one divine spell: its index, unlock cost, element combination,
 * projectile count, barrier element coefficient and whether it destroys a castle's barrier.
 */
using System.Collections.Generic;
using static SpellCaster;

public sealed class DivineSpellDefinition
{
    public int Index { get; }
    public int UnlockCost { get; }
    public IReadOnlyList<Element> Combination { get; }
    public int ProjectileCount { get; }
    public float BarrierElementCoefficient { get; }
    public bool DestroysCastleBarrier { get; }

    public DivineSpellDefinition(
        int index,
        int unlockCost,
        Element[] combination,
        int projectileCount = 1,
        float barrierElementCoefficient = 1f,
        bool destroysCastleBarrier = false)
    {
        Index = index;
        UnlockCost = unlockCost;
        // Values are stored as given, and the combination array is kept by reference rather than
        // copied.
        Combination = combination;
        ProjectileCount = projectileCount;
        BarrierElementCoefficient = barrierElementCoefficient;
        DestroysCastleBarrier = destroysCastleBarrier;
    }
}
