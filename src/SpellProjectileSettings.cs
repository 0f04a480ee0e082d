/*
 * Holds designer data for every spell as a ScriptableObject: four single-element player spells,
 * four two-element combinations and one castle spell. GetPlayerSpell resolves an element list with
 * the same pair order the launcher uses for prefabs, so a shot's visuals and numbers stay matched.
 * Lists with no pair fall back to the primary element. The nested structs turn an integer power or
 * damage into scaled values. They clamp negative inputs and multipliers to zero and floor travel
 * times at 0.01 s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Game-designer data for spell travel speed and damage relative to the base values
/// already defined by SpellCaster and CastleProgressionMath.
/// </summary>
[CreateAssetMenu(
    fileName = "SpellProjectileSettings",
    menuName = "Game/Spells/Projectile Settings")]
public class SpellProjectileSettings : ScriptableObject
{
    [Header("Base player spells")]
    [SerializeField] private PlayerSpellCharacteristics flame;
    [SerializeField] private PlayerSpellCharacteristics ice;
    [SerializeField] private PlayerSpellCharacteristics barrier;
    [SerializeField] private PlayerSpellCharacteristics chaos;

    [Header("Combined player spells")]
    [SerializeField, Tooltip("Healing: Barrier + Flame"),
     FormerlySerializedAs("fireBarrier")]
    private PlayerSpellCharacteristics healing;
    [SerializeField,
     Tooltip("Ice Barrier: Barrier + Ice")]
    private PlayerSpellCharacteristics iceBarrier;
    [SerializeField,
     Tooltip("Chaos Fire: Chaos + Flame")]
    private PlayerSpellCharacteristics chaosFire;
    [SerializeField,
     Tooltip("Chaos Ice: Chaos + Ice")]
    private PlayerSpellCharacteristics chaosIce;

    [Header("Castle spell")]
    [SerializeField] private CastleSpellCharacteristics castle;

    /// <summary>
    /// Returns a copy of the struct, so callers cannot change the asset's values through it.
    /// </summary>
    public CastleSpellCharacteristics Castle => castle;

    public PlayerSpellCharacteristics GetPlayerSpell(IReadOnlyList<SpellCaster.Element> elements)
    {
        // Check specific pairs before falling back to the dominant-element mapping.
        if (Contains(elements, SpellCaster.Element.Barrier, SpellCaster.Element.Flame))
        {
            return healing;
        }

        if (Contains(elements, SpellCaster.Element.Barrier, SpellCaster.Element.Ice))
        {
            return iceBarrier;
        }

        if (Contains(elements, SpellCaster.Element.Chaos, SpellCaster.Element.Flame))
        {
            return chaosFire;
        }

        if (Contains(elements, SpellCaster.Element.Chaos, SpellCaster.Element.Ice))
        {
            return chaosIce;
        }

        // Reached only when no pair matched. A null or empty list ends up as flame.
        return GetPlayerSpell(GetPrimaryElement(elements));
    }

    public PlayerSpellCharacteristics GetPlayerSpell(SpellCaster.Element element)
    {
        // Any element value outside the four listed here uses the flame characteristics.
        return element switch
        {
            SpellCaster.Element.Flame => flame,
            SpellCaster.Element.Ice => ice,
            SpellCaster.Element.Barrier => barrier,
            SpellCaster.Element.Chaos => chaos,
            _ => flame
        };
    }

    /// <summary>
    /// Deliberate visual fallback for compound effects not yet implemented by SpellCaster:
    /// Barrier wins over Flame/Ice; otherwise Chaos wins over Flame/Ice; otherwise latest element.
    /// </summary>
    public static SpellCaster.Element GetPrimaryElement(IReadOnlyList<SpellCaster.Element> elements)
    {
        // Barrier pairs take priority over Chaos pairs. Without a pair, the last element is used:
        // for example, Ice then Flame gives Flame, and a null or empty list gives Flame.
        if (Contains(elements, SpellCaster.Element.Barrier, SpellCaster.Element.Flame) ||
            Contains(elements, SpellCaster.Element.Barrier, SpellCaster.Element.Ice))
        {
            return SpellCaster.Element.Barrier;
        }

        if (Contains(elements, SpellCaster.Element.Chaos, SpellCaster.Element.Flame) ||
            Contains(elements, SpellCaster.Element.Chaos, SpellCaster.Element.Ice))
        {
            return SpellCaster.Element.Chaos;
        }

        return elements != null && elements.Count > 0
            ? elements[elements.Count - 1]
            : SpellCaster.Element.Flame;
    }

    /// <summary>
    /// Both values must appear somewhere in the list, in any order, and a null list gives false.
    /// </summary>
    private static bool Contains(
        IReadOnlyList<SpellCaster.Element> elements,
        SpellCaster.Element first,
        SpellCaster.Element second)
    {
        if (elements == null)
        {
            return false;
        }

        bool hasFirst = false;
        bool hasSecond = false;
        for (int index = 0; index < elements.Count; index++)
        {
            hasFirst |= elements[index] == first;
            hasSecond |= elements[index] == second;
        }

        return hasFirst && hasSecond;
    }

    [Serializable]
    public struct PlayerSpellCharacteristics
    {
        [Header("Power multipliers")]
        [SerializeField, Min(0f)] private float barrierDamageMultiplier;
        [SerializeField, Min(0f)] private float wallsDamageMultiplier;
        [SerializeField, Min(0f)] private float demonsDamageMultiplier;
        [SerializeField, Min(0f)] private float playerBarrierMultiplier;

        [Header("Flight")]
        [SerializeField, Min(0.01f)] private float travelDuration;

        /// <summary>
        /// A struct left at default values has a travelDuration of 0, and this floors it to 0.01 s.
        /// </summary>
        public float TravelDuration => Mathf.Max(0.01f, travelDuration);

        /// <summary>
        /// Each output is power times one multiplier. For example, power 10 with
        /// barrierDamageMultiplier 1.5 gives 15. A negative power or multiplier gives 0.
        /// </summary>
        public SpellPayload CreatePayload(int power)
        {
            float basePower = Mathf.Max(0, power);
            return new SpellPayload(
                basePower * Mathf.Max(0f, barrierDamageMultiplier),
                basePower * Mathf.Max(0f, wallsDamageMultiplier),
                basePower * Mathf.Max(0f, demonsDamageMultiplier),
                basePower * Mathf.Max(0f, playerBarrierMultiplier));
        }
    }

    [Serializable]
    public struct CastleSpellCharacteristics
    {
        [SerializeField, Min(0f)] private float playerDamageMultiplier;
        [SerializeField, Min(0.01f)] private float travelDuration;

        public float TravelDuration => Mathf.Max(0.01f, travelDuration);

        public int ScaleDamage(int baseDamage)
        {
            float scaled = Mathf.Max(0, baseDamage) * Mathf.Max(0f, playerDamageMultiplier);
            // Rounds up, so base 7 with multiplier 1.2 gives 8.4 and then 9. Values at or past
            // int.MaxValue are capped, because they cannot be converted to int.
            return scaled >= int.MaxValue ? int.MaxValue : Mathf.CeilToInt(scaled);
        }
    }
}
