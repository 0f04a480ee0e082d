/*
 * Holds a castle's three layered pools: barrier, walls and demons. Their maxima come from level
 * and type through CastleProgressionMath, with optional level-10 overrides. Spells arrive through
 * ApplyDamage, which asks CombatMath for protection coefficients and layered damage, then clamps
 * each layer to what remains. On each metronome CenterReached tick the castle lands pending
 * attacks whose impact tick has come, regenerates, and counts down toward its own spell at the
 * Player. State changes raise the matching UnityEvents and C# events, retarget the UI bars and
 * choose a sprite from the walls ratio.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Castle : MonoBehaviour
{
    public enum CastleType
    {
        CursedBuilding,
        MagicTower,
        Castle
    }

    public enum VisualState
    {
        Intact,
        Damaged,
        Destroyed
    }

    [SerializeField] private CastleType type = CastleType.Castle;
    [SerializeField, Min(1)] private int level = 1;

    [Header("Regeneration per metronome tick")]
    [SerializeField, Min(0f)] private float barrierRegenerationRate = CombatMath.DefaultBarrierRegenerationRate;
    [SerializeField, Min(0f)] private float wallsRegenerationRate = CombatMath.DefaultWallsRegenerationRate;
    [SerializeField, Min(0f)] private float barrierToWallsFactor = CombatMath.DefaultBarrierToWallsFactor;

    /// <summary>
    /// An override applies only when level is exactly 10 and the value is positive; otherwise the
    /// progression formula's value is used.
    /// </summary>
    [Header("Level 10 overrides (0 = use design formula)")]
    [SerializeField, Min(0f)] private int levelTenWallsOverride;
    [SerializeField, Min(0f)] private int levelTenBarrierOverride;
    [SerializeField, Min(0f)] private int levelTenDemonsOverride;
    [SerializeField, Min(0f)] private int levelTenAttackOverride;
    [SerializeField, Min(0f)] private int levelTenExperienceRewardOverride;
    /// <summary>
    /// Base spell power; ConfigureForBattle overwrites it and sets 0 for types that cannot attack.
    /// </summary>
    [SerializeField, Min(0f)] private int attack;

    [SerializeField] private PingPongMetronomeUI metronome;
    /// <summary>
    /// Probability of choosing Chaos while the Player still has barrier; see SelectAttackElement.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float chaosAgainstBarrierChance = 0.5f;

    [Header("Spell attack")]
    [SerializeField] private Player attackTarget;
    [SerializeField] private SpellProjectileLauncher projectileLauncher;

    [Header("Visual damage states")]
    [SerializeField] private SpriteRenderer castleRenderer;
    /// <summary>
    /// A walls ratio at or below this shows the damaged sprite; e.g. with 0.5, 40/100 walls is
    /// Damaged and 60/100 is Intact.
    /// </summary>
    [SerializeField, Range(0.01f, 0.99f)] private float damagedThreshold = 0.5f;
    [SerializeField] private SpriteSet cursedBuildingSprites;
    [SerializeField] private SpriteSet magicTowerSprites;
    [SerializeField] private SpriteSet castleSprites;

    [Header("Events")]
    [SerializeField] private bool logDamageToConsole = true;
    [SerializeField] private IntEvent onWallsChanged;
    [SerializeField] private IntEvent onBarrierChanged;
    [SerializeField] private IntEvent onDemonsChanged;
    [SerializeField] private UnityEvent onDestroyed;

    [Header("UI")]
    [SerializeField] private Image wallsBar;
    [SerializeField] private Image barrierBar;
    [SerializeField] private Image demonsBar;
    [SerializeField, Min(0.01f)] private float barAnimationSmoothTime = 0.35f;

    public event Action<CastleDamageResult> DamageApplied;
    public event Action<CastleRegenerationResult> RegenerationApplied;

    private int wallsHp;
    private int barrierHp;
    private int demonsCount;
    /// <summary>
    /// Cast length rolled for the next attack and ticks left before it fires; int.MaxValue in the
    /// countdown means a type that never attacks.
    /// </summary>
    private int attackCastTicks;
    private int ticksUntilAttack;
    /// <summary>
    /// Fill targets recomputed by RefreshUi; Update eases the Images toward them, with the velocity
    /// fields as SmoothDamp state.
    /// </summary>
    private float targetWallsFill;
    private float targetBarrierFill;
    private float targetDemonsFill;
    private float wallsFillVelocity;
    private float barrierFillVelocity;
    private float demonsFillVelocity;
    /// <summary>
    /// False until the first RefreshUi or snap writes fills directly, so bars never animate in from
    /// their authored fill.
    /// </summary>
    private bool barsInitialized;
    /// <summary>
    /// Spells already launched and waiting for their impact tick; RestoreFully clears them.
    /// </summary>
    private readonly List<PendingAttack> pendingAttacks = new List<PendingAttack>();

    public CastleType Type => type;
    public int Level => level;
    public int WallsHp => wallsHp;
    public int BarrierHp => barrierHp;
    public int Attack => attack;

    public int ExperienceReward =>
        ResolveLevelTenOverride(levelTenExperienceRewardOverride, ProgressionMath.ExperienceRewardForCastleLevel(level));

    public int DemonsCount => demonsCount;
    public VisualState CurrentVisualState { get; private set; }

    public int MaxDemonsCount =>
        ResolveLevelTenOverride(levelTenDemonsOverride, CastleProgressionMath.MaxDemons(level, type));

    [Obsolete("Use DemonsCount instead.")]
    public int PeopleCount => DemonsCount;

    public int MaxWallsHp
    {
        get
        {
            return ResolveLevelTenOverride(levelTenWallsOverride, CastleProgressionMath.MaxWalls(level, type));
        }
    }

    public int MaxBarrierHp
    {
        get
        {
            return ResolveLevelTenOverride(levelTenBarrierOverride, CastleProgressionMath.MaxBarrier(level, type));
        }
    }

    /// <summary>
    /// Destroyed only when all three pools are empty; walls at zero alone leave the castle
    /// standing.
    /// </summary>
    public bool IsDestroyed => barrierHp <= 0 && wallsHp <= 0 && demonsCount <= 0;

    /// <summary>
    /// RestoreFully here makes the pools, attack timer and bars valid before the first tick.
    /// </summary>
    private void Awake()
    {
        ResolveMetronome();
        ResolveAttackReferences();
        RestoreFully();
    }

    /// <summary>
    /// Paired with OnDisable, so a disabled castle neither regenerates nor attacks nor lands
    /// pending hits.
    /// </summary>
    private void OnEnable()
    {
        ResolveMetronome();
        if (metronome != null)
        {
            metronome.CenterReached += HandleMetronomeTick;
        }
    }

    private void OnDisable()
    {
        if (metronome != null)
        {
            metronome.CenterReached -= HandleMetronomeTick;
        }
    }

    private void Update()
    {
        AnimateBar(wallsBar, targetWallsFill, ref wallsFillVelocity);
        AnimateBar(barrierBar, targetBarrierFill, ref barrierFillVelocity);
        AnimateBar(demonsBar, targetDemonsFill, ref demonsFillVelocity);
    }

    [Obsolete("Use ApplyDamage(SpellPayload) for spell damage.")]
    public void TakeDamage(int amount)
    {
        if (IsDestroyed)
        {
            return;
        }

        // Hits walls only, clamped to 0..wallsHp, with no barrier, demons or protection involved.
        int damage = Mathf.Min(wallsHp, Mathf.Max(0, amount));
        wallsHp -= damage;

        CastleDamageResult result = new CastleDamageResult(0, damage, 0);
        onWallsChanged?.Invoke(wallsHp);
        DamageApplied?.Invoke(result);
        RefreshUi();
        RefreshVisualState();

        if (IsDestroyed)
        {
            onDestroyed?.Invoke();
        }
    }

    public CastleDamageResult ApplyDamage(SpellPayload payload)
    {
        if (IsDestroyed)
        {
            return new CastleDamageResult(0, 0, 0);
        }

        // Coefficients come from current versus maximum HP and level; CombatMath decides how they
        // change the damage.
        float wallsProtection =
            CombatMath.ProtectionCoefficient(wallsHp, MaxWallsHp, level);
        float barrierProtection =
            CombatMath.ProtectionCoefficient(barrierHp, MaxBarrierHp, level);

        CastleDamageResult raw =
            CombatMath.ResolveLayeredDamage(
                payload,
                wallsProtection,
                barrierProtection);

        // Clamped per layer so no pool goes negative; the result reports damage actually taken,
        // not the raw amounts.
        int barrierDamage = Mathf.Min(barrierHp, raw.BarrierDamage);
        int wallsDamage = Mathf.Min(wallsHp, raw.WallsDamage);
        int demonsDamage = Mathf.Min(demonsCount, raw.DemonsDamage);

        CastleDamageResult result =
            new CastleDamageResult(
                barrierDamage,
                wallsDamage,
                demonsDamage);

        barrierHp -= barrierDamage;
        wallsHp -= wallsDamage;
        demonsCount -= demonsDamage;

        if (logDamageToConsole)
        {
            Debug.Log(
                $"Попадание по {GetTypeDisplayName(type)} ур. {level}: " +
                $"барьер -{barrierDamage} ({barrierHp}/{MaxBarrierHp}), " +
                $"стены -{wallsDamage} ({wallsHp}/{MaxWallsHp}), " +
                $"демоны -{demonsDamage} ({demonsCount}/{MaxDemonsCount}). " +
                $"Защита стен: x{wallsProtection:0.###}, " +
                $"защита барьера: x{barrierProtection:0.###}.",
                this);
        }

        onWallsChanged?.Invoke(wallsHp);
        onBarrierChanged?.Invoke(barrierHp);
        onDemonsChanged?.Invoke(demonsCount);
        DamageApplied?.Invoke(result);
        RefreshUi();
        RefreshVisualState();

        // Fires on the hit that empties the last pool; later calls return at the top, so it fires
        // once until a restore.
        if (IsDestroyed)
        {
            onDestroyed?.Invoke();
        }

        return result;
    }

    /// <summary>
    /// Does nothing once destroyed or when CombatMath reports no change, so a full castle raises no
    /// events. Demons are passed in but only barrier and walls are added back here.
    /// </summary>
    public void Regenerate()
    {
        if (IsDestroyed)
        {
            return;
        }

        CastleRegenerationResult result = CombatMath.ResolveCastleRegeneration(
            wallsHp,
            MaxWallsHp,
            barrierHp,
            MaxBarrierHp,
            demonsCount,
            MaxDemonsCount,
            barrierRegenerationRate,
            wallsRegenerationRate,
            barrierToWallsFactor);

        if (!result.HasChanges)
        {
            return;
        }

        barrierHp += result.BarrierRestored;
        wallsHp += result.WallsRestored;

        if (result.BarrierRestored > 0)
        {
            onBarrierChanged?.Invoke(barrierHp);
        }

        if (result.WallsRestored > 0)
        {
            onWallsChanged?.Invoke(wallsHp);
        }

        RegenerationApplied?.Invoke(result);
        RefreshUi();
        RefreshVisualState();
    }

    /// <summary>
    /// Inspector shortcut: a two-tick Flame spell with launch tick 0, so its impact tick is
    /// ProjectileTravelTicks and it lands on the first tick at or past that.
    /// </summary>
    [ContextMenu("Cast Spell At Player")]
    public void CastSpellAtPlayer()
    {
        CastSpellAtPlayer(2, CastleProgressionMath.AttackElement.Flame, 0);
    }

    /// <summary>
    /// Damage is fixed now but applied later: the projectile is visual, and ApplyPendingAttacks
    /// deals the damage once the tick reaches launchTick + ProjectileTravelTicks.
    /// </summary>
    private void CastSpellAtPlayer(
        int castTicks,
        CastleProgressionMath.AttackElement element,
        long launchTick)
    {
        if (IsDestroyed || !CastleProgressionMath.CanAttack(type))
        {
            return;
        }

        ResolveAttackReferences();

        int damage = CastleProgressionMath.SpellDamage(attack, castTicks, element);
        if (projectileLauncher != null && projectileLauncher.Settings != null)
        {
            damage = projectileLauncher.Settings.Castle.ScaleDamage(damage);
        }

        // Travel time is beat length × travel ticks, so the visual arrives with the impact tick;
        // without a metronome it uses the launcher setting, else 0.
        float projectileDuration = metronome != null
            ? metronome.SecondsPerBeat * CastleProgressionMath.ProjectileTravelTicks
            : projectileLauncher != null && projectileLauncher.Settings != null
                ? projectileLauncher.Settings.Castle.TravelDuration
                : 0f;

        projectileLauncher?.TryLaunchCastleSpell(element, projectileDuration, null);
        pendingAttacks.Add(new PendingAttack(launchTick + CastleProgressionMath.ProjectileTravelTicks, damage, false));
    }

    /// <summary>
    /// With restore false, pools are only clamped down to the new maxima, never raised; level is
    /// floored at 1.
    /// </summary>
    public void SetLevel(int value, bool restore = true)
    {
        level = Mathf.Max(1, value);

        if (restore)
        {
            RestoreFully();
            return;
        }

        wallsHp = Mathf.Min(wallsHp, MaxWallsHp);
        barrierHp = Mathf.Min(barrierHp, MaxBarrierHp);
        demonsCount = Mathf.Min(demonsCount, MaxDemonsCount);

        onWallsChanged?.Invoke(wallsHp);
        onBarrierChanged?.Invoke(barrierHp);
        onDemonsChanged?.Invoke(demonsCount);
        RefreshUi();
        RefreshVisualState();
    }

    /// <summary>
    /// Type and level come from the battle number before the refill; attack uses the level-10
    /// override only at level 10.
    /// </summary>
    public void ConfigureForBattle(int battleNumber)
    {
        type = CastleProgressionMath.TypeForBattle(battleNumber);
        level = CastleProgressionMath.LevelForBattle(battleNumber);
        attack = CastleProgressionMath.CanAttack(type)
            ? ResolveLevelTenOverride(levelTenAttackOverride, CastleProgressionMath.AttackForLevel(level))
            : 0;
        RestoreFully();
    }

    public void RestoreFully()
    {
        // Also cancels in-flight spells and rolls a fresh attack delay for the current type.
        wallsHp = MaxWallsHp;
        barrierHp = MaxBarrierHp;
        demonsCount = MaxDemonsCount;
        pendingAttacks.Clear();
        ScheduleNextAttack();
        onWallsChanged?.Invoke(wallsHp);
        onBarrierChanged?.Invoke(barrierHp);
        onDemonsChanged?.Invoke(demonsCount);
        RefreshUi();
        RefreshVisualState();
    }

    /// <summary>
    /// Called before the countdown: every bar jumps to its target and the SmoothDamp velocities are
    /// zeroed so nothing keeps animating.
    /// </summary>
    public void SnapBarsToCurrentValues()
    {
        RefreshUi();

        if (wallsBar != null)
        {
            wallsBar.fillAmount = targetWallsFill;
        }

        if (barrierBar != null)
        {
            barrierBar.fillAmount = targetBarrierFill;
        }

        if (demonsBar != null)
        {
            demonsBar.fillAmount = targetDemonsFill;
        }

        wallsFillVelocity = 0f;
        barrierFillVelocity = 0f;
        demonsFillVelocity = 0f;
        barsInitialized = true;
    }

    /// <summary>
    /// Zero current walls or a non-positive maximum gives Destroyed; otherwise the clamped ratio
    /// decides, with the threshold forced into 0.01..0.99.
    /// </summary>
    public static VisualState GetVisualState(int currentWalls, int maximumWalls, float damagedAtOrBelow = 0.5f)
    {
        if (currentWalls <= 0 || maximumWalls <= 0)
        {
            return VisualState.Destroyed;
        }

        float ratio = Mathf.Clamp01((float)currentWalls / maximumWalls);
        float threshold = Mathf.Clamp(damagedAtOrBelow, 0.01f, 0.99f);
        return ratio <= threshold ? VisualState.Damaged : VisualState.Intact;
    }

    private void RefreshUi()
    {
        targetWallsFill = GetBarFill(wallsHp, MaxWallsHp);
        targetBarrierFill = GetBarFill(barrierHp, MaxBarrierHp);
        targetDemonsFill = GetBarFill(demonsCount, MaxDemonsCount);

        if (!barsInitialized)
        {
            if (wallsBar != null)
            {
                wallsBar.fillAmount = targetWallsFill;
            }

            if (barrierBar != null)
            {
                barrierBar.fillAmount = targetBarrierFill;
            }

            if (demonsBar != null)
            {
                demonsBar.fillAmount = targetDemonsFill;
            }

            barsInitialized = true;
        }
    }

    private static float GetBarFill(int current, int maximum)
    {
        if (maximum <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp01((float)current / maximum);
    }

    private void AnimateBar(Image bar, float target, ref float velocity)
    {
        if (bar == null)
        {
            return;
        }

        // Rising fills jump at once; only decreases are smoothed, with the smooth time floored at
        // 0.01 s.
        if (target >= bar.fillAmount)
        {
            bar.fillAmount = target;
            velocity = 0f;
            return;
        }

        bar.fillAmount = Mathf.SmoothDamp(
            bar.fillAmount,
            target,
            ref velocity,
            Mathf.Max(0.01f, barAnimationSmoothTime),
            float.PositiveInfinity,
            Time.deltaTime);
    }

    private void RefreshVisualState()
    {
        CurrentVisualState = GetVisualState(wallsHp, MaxWallsHp, damagedThreshold);

        if (castleRenderer == null)
        {
            return;
        }

        // Unlisted types use the castle set; Get falls back from destroyed to damaged to intact,
        // and a null sprite leaves the current one.
        SpriteSet sprites = type switch
        {
            CastleType.CursedBuilding => cursedBuildingSprites,
            CastleType.MagicTower => magicTowerSprites,
            _ => castleSprites
        };

        Sprite visualSprite = sprites.Get(CurrentVisualState);

        if (visualSprite != null)
        {
            castleRenderer.sprite = visualSprite;
        }
    }

    [Serializable]
    private struct SpriteSet
    {
        [SerializeField] private Sprite intact;
        [SerializeField] private Sprite damaged;
        [SerializeField] private Sprite destroyed;

        public Sprite Get(VisualState state)
        {
            return state switch
            {
                VisualState.Intact => intact,
                VisualState.Damaged => damaged != null ? damaged : intact,
                VisualState.Destroyed => destroyed != null ? destroyed : (damaged != null ? damaged : intact),
                _ => intact
            };
        }
    }

    private void ResolveMetronome()
    {
        if (metronome == null)
        {
            metronome = FindFirstObjectByType<PingPongMetronomeUI>();
        }
    }

    private void ResolveAttackReferences()
    {
        if (attackTarget == null)
        {
            attackTarget = FindFirstObjectByType<Player>();
        }

        if (projectileLauncher == null)
        {
            projectileLauncher = FindFirstObjectByType<SpellProjectileLauncher>();
        }
    }

    /// <summary>
    /// Impacts come first so a spell due this tick lands before regeneration; then regeneration,
    /// then the attack countdown, whose launches are timed from this tick.
    /// </summary>
    private void HandleMetronomeTick(long tick)
    {
        ApplyPendingAttacks(tick);
        Regenerate();
        TickAttack(tick);
    }

    private void TickAttack(long tick)
    {
        if (IsDestroyed || !CastleProgressionMath.CanAttack(type))
        {
            return;
        }

        ResolveAttackReferences();

        if (attackTarget == null || attackTarget.IsDead)
        {
            return;
        }

        // The countdown advances only while the target is alive; e.g. a value of 3 fires on the
        // third such tick.
        ticksUntilAttack--;

        if (ticksUntilAttack > 0)
        {
            return;
        }

        CastleProgressionMath.AttackElement element = SelectAttackElement();
        CastSpellAtPlayer(attackCastTicks, element, tick);
        ScheduleNextAttack();
    }

    private void ApplyPendingAttacks(long tick)
    {
        ResolveAttackReferences();

        // Iterates backwards so RemoveAt skips nothing; due attacks are dropped even when the
        // target is missing or dead.
        for (int index = pendingAttacks.Count - 1; index >= 0; index--)
        {
            PendingAttack attack = pendingAttacks[index];

            if (attack.ImpactTick <= tick)
            {
                if (attackTarget != null && !attackTarget.IsDead)
                {
                    attackTarget.TakeDamage(attack.Damage, attack.BypassBarrier);
                }

                pendingAttacks.RemoveAt(index);
            }
        }
    }

    private readonly struct PendingAttack
    {
        public long ImpactTick { get; }
        public int Damage { get; }
        public bool BypassBarrier { get; }

        public PendingAttack(long impactTick, int damage, bool bypassBarrier)
        {
            ImpactTick = impactTick;
            Damage = damage;
            BypassBarrier = bypassBarrier;
        }
    }

    private CastleProgressionMath.AttackElement SelectAttackElement()
    {
        // With barrier up, Chaos wins with chaosAgainstBarrierChance, else Flame or Ice evenly;
        // with none, the int Range(0, 3) yields 0, 1 or 2 cast to an element.
        if (attackTarget != null && attackTarget.Barrier > 0)
        {
            if (UnityEngine.Random.value < chaosAgainstBarrierChance)
            {
                return CastleProgressionMath.AttackElement.Chaos;
            }

            return UnityEngine.Random.value < 0.5f
                ? CastleProgressionMath.AttackElement.Flame
                : CastleProgressionMath.AttackElement.Ice;
        }

        return (CastleProgressionMath.AttackElement)UnityEngine.Random.Range(0, 3);
    }

    private void ScheduleNextAttack()
    {
        if (!CastleProgressionMath.CanAttack(type))
        {
            attackCastTicks = 0;
            ticksUntilAttack = int.MaxValue;
            return;
        }

        // Int Random.Range excludes its maximum, hence +1 so MaximumCastTicks can be rolled; the
        // interval depends on level and that cast length.
        attackCastTicks = UnityEngine.Random.Range(CastleProgressionMath.MinimumCastTicks, CastleProgressionMath.MaximumCastTicks + 1);
        ticksUntilAttack = CastleProgressionMath.AttackIntervalTicks(level, attackCastTicks);
    }

    [Serializable]
    public class IntEvent : UnityEvent<int>
    {
    }

    private int ResolveLevelTenOverride(int overrideValue, int formulaValue)
    {
        // E.g. level 10 with override 500 returns 500; level 9 or override 0 returns the formula
        // value.
        if (level != 10 || overrideValue <= 0)
        {
            return formulaValue;
        }

        return overrideValue;
    }

    private static string GetTypeDisplayName(CastleType castleType)
    {
        return castleType switch
        {
            CastleType.CursedBuilding => "дому",
            CastleType.MagicTower => "башне",
            _ => "замку"
        };
    }

    /// <summary>
    /// Clamps inspector edits into the ranges the runtime code relies on: level at least 1,
    /// non-negative rates and overrides, chance in 0..1.
    /// </summary>
    private void OnValidate()
    {
        level = Mathf.Max(1, level);
        barrierRegenerationRate = Mathf.Max(0f, barrierRegenerationRate);
        wallsRegenerationRate = Mathf.Max(0f, wallsRegenerationRate);
        barrierToWallsFactor = Mathf.Max(0f, barrierToWallsFactor);
        chaosAgainstBarrierChance = Mathf.Clamp01(chaosAgainstBarrierChance);
        damagedThreshold = Mathf.Clamp(damagedThreshold, 0.01f, 0.99f);
        levelTenWallsOverride = Mathf.Max(0, levelTenWallsOverride);
        levelTenBarrierOverride = Mathf.Max(0, levelTenBarrierOverride);
        levelTenDemonsOverride = Mathf.Max(0, levelTenDemonsOverride);
        levelTenAttackOverride = Mathf.Max(0, levelTenAttackOverride);
        levelTenExperienceRewardOverride = Mathf.Max(0, levelTenExperienceRewardOverride);
        barAnimationSmoothTime = Mathf.Max(0.01f, barAnimationSmoothTime);
    }
}
