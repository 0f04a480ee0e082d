/*
 * Turns an element combination into a SpellResolution. It first matches the combination against
 * four built-in divine spells and otherwise judges it as a generic spell. Resolve checks in order
 * for an empty list, a list longer than MaximumCombinationLength, a divine match and its unlock
 * state, and a forbidden pair.
 */
using System.Collections.Generic;
using static SpellCaster;

public static class SpellResolver
{
    public const int MaximumCombinationLength = 12;

    /// <summary>
    /// Each definition uses a different set of element counts, so at most one can match a given
    /// combination.
    /// </summary>
    static readonly DivineSpellDefinition[] DivineSpells =
    {
        new DivineSpellDefinition(1, 2, new[] { Element.Flame, Element.Chaos, Element.Ice, Element.Chaos },
            projectileCount: 1, barrierElementCoefficient: 1f, destroysCastleBarrier: false),
        new DivineSpellDefinition(2, 5, new[] { Element.Chaos, Element.Flame, Element.Barrier, Element.Barrier },
            projectileCount: 1, barrierElementCoefficient: 3f, destroysCastleBarrier: false),
        new DivineSpellDefinition(3, 7, new[] { Element.Chaos, Element.Ice, Element.Ice, Element.Barrier, Element.Chaos },
            projectileCount: 5, barrierElementCoefficient: 1.5f, destroysCastleBarrier: false),
        new DivineSpellDefinition(4, 10, new[] { Element.Chaos, Element.Flame, Element.Barrier, Element.Ice, Element.Chaos },
            projectileCount: 1, barrierElementCoefficient: 4f, destroysCastleBarrier: true)
    };

    public static IReadOnlyList<DivineSpellDefinition> DivineDefinitions => DivineSpells;

    public static SpellResolution Resolve(IReadOnlyList<Element> combination, System.Func<int, bool> isDivineSpellUnlocked)
    {
        if (combination == null || combination.Count == 0)
            return SpellResolution.Failed(SpellResolutionStatus.EmptyCombination, combination);

        if (combination.Count > MaximumCombinationLength)
            return SpellResolution.Failed(SpellResolutionStatus.CombinationTooLong, combination);

        // The divine match must come before the forbidden-pair check. Every combination listed
        // above contains Flame with Ice or Barrier with Chaos, so checking forbidden pairs first
        // would fail all of them.
        DivineSpellDefinition divine = FindDivineSpell(combination);
        if (divine != null)
        {
            // A missing unlock callback counts as locked, and a locked match fails instead of
            // falling back to a generic spell.
            if (!(isDivineSpellUnlocked != null && isDivineSpellUnlocked(divine.Index)))
                return SpellResolution.Failed(SpellResolutionStatus.DivineSpellLocked, combination);

            return SpellResolution.Divine(combination, divine);
        }

        if (CombatMath.ContainsForbiddenPair(combination))
            return SpellResolution.Failed(SpellResolutionStatus.ForbiddenCombination, combination);

        return SpellResolution.Generic(combination);
    }

    public static DivineSpellDefinition FindDivineSpell(IReadOnlyList<Element> combination)
    {
        if (combination == null)
            return null;

        for (int index = 0; index < DivineSpells.Length; index++)
        {
            // Matching ignores order, so Ice, Chaos, Flame, Chaos finds the first definition.
            if (CombatMath.SameCombination(DivineSpells[index].Combination, combination))
                return DivineSpells[index];
        }
        return null;
    }
}
