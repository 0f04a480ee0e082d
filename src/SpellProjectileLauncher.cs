/*
 * Flies spell visuals between scene points. For player spells, it picks a prefab from the cast
 * elements: specific element pairs come first, then the dominant element, then the default prefab.
 * It then creates an instance under projectileParent, or under this object when projectileParent
 * is empty, and hands it to SpellProjectile. Player shots fly in an arc, castle shots fly in a
 * straight line, and player effects stay where they spawn. Every launch first passes CanLaunch,
 * which needs a prefab, the settings asset and both path points. If any of these is missing, the
 * call returns false and the callback is never invoked. Travel times come from
 * SpellProjectileSettings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Central shot factory. One prefab pays for itself across every castle type and every
/// party composition; gameplay scripts still remain responsible for damage amount.
/// </summary>
public class SpellProjectileLauncher : MonoBehaviour
{
    [Header("Projectile prefabs")]
    [SerializeField, FormerlySerializedAs("projectilePrefab")]
    private SpellProjectile defaultPlayerProjectilePrefab;
    [SerializeField] private SpellProjectile flameProjectilePrefab;
    [SerializeField] private SpellProjectile iceProjectilePrefab;
    [SerializeField] private SpellProjectile barrierProjectilePrefab;
    [SerializeField] private SpellProjectile chaosProjectilePrefab;
    [SerializeField,
     FormerlySerializedAs("fireBarrierProjectilePrefab")]
    private SpellProjectile healingEffectPrefab;
    [SerializeField] private SpellProjectile iceBarrierProjectilePrefab;
    [SerializeField] private SpellProjectile chaosFireProjectilePrefab;
    [SerializeField] private SpellProjectile chaosIceProjectilePrefab;
    /// <summary>
    /// Used for castle shots whose element has no prefab of its own. It is checked before
    /// defaultPlayerProjectilePrefab.
    /// </summary>
    [SerializeField] private SpellProjectile castleProjectilePrefab;

    [Header("Characteristics")]
    [SerializeField] private SpellProjectileSettings settings;

    [Header("Player Path (drag scene points here)")]
    [SerializeField, Min(0f)] private float playerArcHeight = 3f;
    [SerializeField, InspectorName("Start"),
     Tooltip("Where player projectiles are spawned.")]
    private Transform playerCastOrigin;
    [SerializeField, InspectorName("End"),
     Tooltip("Where player projectiles finish their flight.")]
    private Transform castleImpactPoint;

    [Header("Castle Path (drag scene points here)")]
    [SerializeField, InspectorName("Start"),
     Tooltip("Where castle projectiles are spawned.")]
    private Transform castleCastOrigin;
    [SerializeField, InspectorName("End"),
     Tooltip("Where castle projectiles finish their flight.")]
    private Transform playerImpactPoint;

    [Header("Hierarchy")]
    [SerializeField] private Transform projectileParent;

    public SpellProjectileSettings Settings => settings;
    public Transform PlayerStart => playerCastOrigin;
    /// <summary>
    /// The names cross over: the player path ends at castleImpactPoint, and the castle path ends at
    /// playerImpactPoint.
    /// </summary>
    public Transform PlayerEnd => castleImpactPoint;
    public Transform CastleStart => castleCastOrigin;
    public Transform CastleEnd => playerImpactPoint;

    public bool TryLaunchPlayerSpell(IReadOnlyList<SpellCaster.Element> elements,
                                     System.Action onImpact)
    {
        // The prefab and the characteristics below are chosen from the same list with the same
        // pair order. For example, Barrier + Flame gets both the healing prefab and the healing
        // settings.
        SpellProjectile prefab = GetPlayerProjectilePrefab(elements);
        if (!CanLaunch(prefab, playerCastOrigin, castleImpactPoint))
        {
            return false;
        }

        SpellProjectileSettings.PlayerSpellCharacteristics characteristics =
            settings.GetPlayerSpell(elements);
        CreateProjectile(prefab).PlayCurved(
            playerCastOrigin.position,
            castleImpactPoint.position,
            playerArcHeight,
            characteristics.TravelDuration,
            onImpact);
        return true;
    }

    /// <summary>
    /// Uses only the configured castle travel time. A caller with altered castle speed must
    /// pass the exact duration already used by its timing/logic via the overload below.
    /// </summary>
    public bool TryLaunchCastleSpell(System.Action onImpact)
    {
        // With no settings this passes 0. The overload then still returns false, because CanLaunch
        // rejects a null settings asset before the duration is used.
        float duration = settings != null ? settings.Castle.TravelDuration : 0f;
        return TryLaunchCastleSpell(duration, onImpact);
    }

    public bool TryLaunchCastleSpell(float travelDuration, System.Action onImpact)
    {
        // Calls without an element are launched as Flame, so they use flameProjectilePrefab when
        // it is set.
        return TryLaunchCastleSpell(
            CastleProgressionMath.AttackElement.Flame,
            travelDuration,
            onImpact);
    }

    public bool TryLaunchCastleSpell(
        CastleProgressionMath.AttackElement element,
        float travelDuration,
        System.Action onImpact)
    {
        SpellProjectile prefab = GetPureCastleProjectilePrefab(element);
        if (!CanLaunch(prefab, castleCastOrigin, playerImpactPoint))
        {
            return false;
        }

        // The duration is floored at 0.01 s, so a zero or negative time still finishes on the next
        // tween update and fires onImpact.
        CreateProjectile(prefab).PlayStraight(
            castleCastOrigin.position,
            playerImpactPoint.position,
            Mathf.Max(0.01f, travelDuration),
            onImpact);
        return true;
    }

    private SpellProjectile GetPureCastleProjectilePrefab(
        CastleProgressionMath.AttackElement element)
    {
        // The fallback chain runs in order. For example, Ice with no iceProjectilePrefab falls to
        // castleProjectilePrefab, and then to defaultPlayerProjectilePrefab. If all three are
        // null, CanLaunch fails.
        SpellProjectile specific = element switch
        {
            CastleProgressionMath.AttackElement.Flame => flameProjectilePrefab,
            CastleProgressionMath.AttackElement.Ice => iceProjectilePrefab,
            CastleProgressionMath.AttackElement.Chaos => chaosProjectilePrefab,
            _ => null
        };

        if (specific != null)
        {
            return specific;
        }

        return castleProjectilePrefab != null
            ? castleProjectilePrefab
            : defaultPlayerProjectilePrefab;
    }

    public bool TryPlayPlayerSpellEffect(IReadOnlyList<SpellCaster.Element> elements)
    {
        SpellProjectile prefab = GetPlayerProjectilePrefab(elements);
        // The origin is passed as both endpoints, because the effect never moves. It still needs a
        // prefab and settings.
        if (!CanLaunch(prefab, playerCastOrigin, playerCastOrigin))
        {
            return false;
        }

        // This visual effect stays at the cast origin for the spell's travel duration
        // and does not emit an impact callback.
        float duration = settings.GetPlayerSpell(elements).TravelDuration;
        // No callback is passed, so nothing is notified. The projectile destroys itself once the
        // duration ends.
        CreateProjectile(prefab).PlayStationary(playerCastOrigin.position, duration);
        return true;
    }

    [ContextMenu("Preview Castle Spell")]
    private void PreviewCastleSpell()
    {
        // Only runs in Play Mode, so tweens and instantiated objects exist. The null callback
        // means no impact code runs.
        if (Application.isPlaying)
        {
            TryLaunchCastleSpell(null);
        }
    }

    private void OnDrawGizmosSelected()
    {
        if (playerCastOrigin != null && castleImpactPoint != null)
        {
            Vector3 start = playerCastOrigin.position;
            Vector3 end = castleImpactPoint.position;
            Gizmos.color = new Color(1f, 0.25f, 0.8f, 1f);
            Vector3 previous = start;
            // The arc is drawn as 24 segments sampled with the same EvaluateArc the projectile
            // uses. Step 12 is t = 0.5, the top of the arc.
            const int Samples = 24;
            for (int step = 1; step <= Samples; step++)
            {
                Vector3 next = SpellProjectile.EvaluateArc(
                    start,
                    end,
                    playerArcHeight,
                    step / (float)Samples);
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }

        if (castleCastOrigin != null && playerImpactPoint != null)
        {
            Gizmos.color = new Color(0.45f, 0.2f, 1f, 1f);
            // Castle shots use PlayStraight, so their gizmo is a single line.
            Gizmos.DrawLine(castleCastOrigin.position, playerImpactPoint.position);
        }
    }

    private SpellProjectile GetPlayerProjectilePrefab(IReadOnlyList<SpellCaster.Element> elements)
    {
        // The pair checks run in a fixed order. A list holding Barrier, Flame and Ice matches
        // Barrier + Flame first and gets the healing prefab. This order is the same as in
        // SpellProjectileSettings.GetPlayerSpell.
        if (Contains(
            elements,
            SpellCaster.Element.Barrier,
            SpellCaster.Element.Flame))
        {
            // Each pair falls back to the base prefab of the element that GetPrimaryElement treats
            // as dominant: Barrier for Barrier pairs, Chaos for Chaos pairs.
            return healingEffectPrefab != null ? healingEffectPrefab : barrierProjectilePrefab;
        }

        if (Contains(
            elements,
            SpellCaster.Element.Barrier,
            SpellCaster.Element.Ice))
        {
            return iceBarrierProjectilePrefab != null
                ? iceBarrierProjectilePrefab
                : barrierProjectilePrefab;
        }

        if (Contains(
            elements,
            SpellCaster.Element.Flame,
            SpellCaster.Element.Chaos))
        {
            return chaosFireProjectilePrefab != null ? chaosFireProjectilePrefab : chaosProjectilePrefab;
        }

        if (Contains(
            elements,
            SpellCaster.Element.Ice,
            SpellCaster.Element.Chaos))
        {
            return chaosIceProjectilePrefab != null ? chaosIceProjectilePrefab : chaosProjectilePrefab;
        }

        // Reached only when no pair matched. In that case GetPrimaryElement returns the last
        // element, or Flame for a null or empty list.
        SpellProjectile prefab = SpellProjectileSettings.GetPrimaryElement(elements) switch
        {
            SpellCaster.Element.Flame => flameProjectilePrefab,
            SpellCaster.Element.Ice => iceProjectilePrefab,
            SpellCaster.Element.Barrier => barrierProjectilePrefab,
            SpellCaster.Element.Chaos => chaosProjectilePrefab,
            _ => null
        };
        // Covers unset element prefabs and element values outside the four handled cases.
        return prefab != null ? prefab : defaultPlayerProjectilePrefab;
    }

    /// <summary>
    /// True when both values appear anywhere in the list. Order and repeats do not matter, and a
    /// null or empty list gives false.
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

    private bool CanLaunch(SpellProjectile prefab, Transform origin, Transform destination)
    {
        // The settings asset is required even for castle shots that pass an explicit duration.
        return prefab != null && settings != null && origin != null && destination != null;
    }

    private SpellProjectile CreateProjectile(SpellProjectile prefab)
    {
        Transform parent = projectileParent != null ? projectileParent : transform;
        // Instantiating under the parent spawns at the parent's pose. SpellProjectile then moves
        // the instance to its start point before it plays.
        return Instantiate(prefab, parent);
    }

    private void OnValidate()
    {
        // Clamps values typed into the Inspector as well as values loaded from older assets.
        playerArcHeight = Mathf.Max(0f, playerArcHeight);
    }
}
