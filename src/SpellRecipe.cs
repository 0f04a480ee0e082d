using System;
using System.Collections.Generic;
using UnityEngine;
using static SpellCaster;

/// <summary>
/// One entry of the spell book: the exact element sequence that casts it, its mana in units, what
/// it does and how strongly. Serializable so SpellCaster's recipe list can be edited in the
/// inspector.
/// </summary>
[Serializable]
public sealed class SpellRecipe
{
    public enum EffectType
    {
        Damage,
        Barrier,
        Heal
    }

    [SerializeField] private string spellName;
    [SerializeField] private Element[] sequence;
    [SerializeField, Min(0)] private int mana;
    [SerializeField] private EffectType effect;
    [SerializeField, Min(0f)] private float powerMultiplier;

    public string SpellName => spellName;
    public EffectType Effect => effect;
    public float PowerMultiplier => powerMultiplier;

    public SpellRecipe(string name, Element[] sequence, int mana, EffectType effect, float power)
    {
        spellName = name;
        this.sequence = sequence;
        this.mana = mana;
        this.effect = effect;
        powerMultiplier = power;
    }

    /// <summary>
    /// Only the exact sequence matches: the same elements in the same order, so Flame-Flame-Flame
    /// is not the single-Flame recipe and falls through to SpellCaster's repeated-element spell.
    /// </summary>
    public bool Matches(IReadOnlyList<Element> value)
    {
        return CombatMath.SameCombination(sequence, value, orderMatters: true);
    }
}
