/*
 * Holds the player's hit points, mana and two barrier pools, and keeps their UnityEvents, fill
 * bars and barrier objects in step with them. Incoming damage comes out of the magical barrier
 * first, then the ice barrier, then hit points. Mana regains a fractional amount each frame, and
 * hit points heal on each CenterReached event of a PingPongMetronomeUI, which is looked up in the
 * scene if none is assigned. Maxima and attack are derived from the level fields through
 * ProgressionMath on every access. State changes set bar targets through RefreshUi; LateUpdate
 * eases the hp and barrier bars down towards them, while the mana bar is set directly.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Health, mana and barrier state of the player. Mana regenerates over time,
/// HP regenerates on every metronome beat.
/// </summary>
public class Player : MonoBehaviour
{
    /// <summary>
    /// A concrete serializable subclass, so that an event carrying an int can be wired in the
    /// inspector.
    /// </summary>
    [Serializable]
    public class IntEvent : UnityEvent<int>
    {
    }

    /// <summary>
    /// Selects which barrier pool AddBarrier fills and which visuals show it.
    /// </summary>
    public enum BarrierVisualType
    {
        Magical = 0,
        Ice = 1,
    }

    /// <summary>
    /// Source of beat events for hp regeneration; if left empty, ResolveMetronome takes the first
    /// one found in the scene.
    /// </summary>
    [SerializeField] private PingPongMetronomeUI metronome;

    [Header("Base stats")]
    [SerializeField, Min(1f)] private int level = 1;
    [SerializeField, Min(0f)] private int baseAttack = ProgressionMath.BaseAttack;
    [SerializeField, Min(0f)] private float attackGrowthBase = ProgressionMath.AttackGrowthBase;
    [SerializeField, Min(1f)] private int hpUpgradeLevel = 1;
    [SerializeField, Min(0f)] private float manaRegenerationPerSecond = 5f;
    /// <summary>
    /// Passed together with MaxHp to ProgressionMath.HpRegenerationPerTick to size each per-beat
    /// heal.
    /// </summary>
    [SerializeField, Min(0f)] private float hpRegenerationPerTick = ProgressionMath.HpRegenerationRatePerTick;
    /// <summary>
    /// Time constant for SmoothDamp when a bar falls; values below 0.01 are raised to 0.01.
    /// </summary>
    [SerializeField, Min(0.01f)] private float barAnimationSmoothTime = 0.35f;

    [Header("Spell levels")]
    [SerializeField, Min(0f)] private int fireLevel;
    [SerializeField, Min(0f)] private int iceLevel;
    [SerializeField, Min(0f)] private int disintegrationLevel;
    [SerializeField, Min(0f)] private int defenseLevel;

    [Header("Events")]
    [SerializeField] private IntEvent onHpChanged;
    [SerializeField] private IntEvent onManaChanged;
    [SerializeField] private IntEvent onBarrierChanged;
    [SerializeField] private UnityEvent onDeath;

    [Header("UI")]
    [SerializeField] private Image hpBar;
    [SerializeField] private Image manaBar;

    [Header("World barrier visuals")]
    [SerializeField] private GameObject magicalBarrierVisual;
    [SerializeField] private GameObject iceBarrierVisual;

    [Header("Barrier UI")]
    [SerializeField] private GameObject magicalBarrierBarRoot;
    [SerializeField] private GameObject iceBarrierBarRoot;
    [SerializeField] private Image magicalBarrierBar;
    [SerializeField] private Image iceBarrierBar;

    private int hp;
    private int mana;
    /// <summary>
    /// The sum of magicalBarrier and iceBarrier, recomputed after every change to either.
    /// </summary>
    private int barrier;
    private int magicalBarrier;
    private int iceBarrier;
    /// <summary>
    /// Total barrier added since the pool was last empty. The pool's bar shows value over capacity,
    /// and the capacity resets to 0 when the pool empties.
    /// </summary>
    private int magicalBarrierCapacity;
    private int iceBarrierCapacity;
    /// <summary>
    /// Fractional mana carried between frames until at least one whole point has built up.
    /// </summary>
    private float accumulatedManaRegeneration;

    /// <summary>
    /// The hp bar fill that LateUpdate animates towards; RefreshUi sets it.
    /// </summary>
    private float targetHpFill;
    private float hpFillVelocity;
    private float magicalBarrierFillVelocity;
    private float iceBarrierFillVelocity;
    /// <summary>
    /// False until the first RefreshUi or SnapBarsToCurrentValues call, so the hp bar starts at its
    /// true value rather than animating from its scene value.
    /// </summary>
    private bool barsInitialized;

    public int Level => level;
    /// <summary>
    /// MaxHp comes from hpUpgradeLevel, whereas MaxMana and Attack come from level.
    /// </summary>
    public int MaxHp => ProgressionMath.MaxHpForUpgradeLevel(hpUpgradeLevel, ProgressionMath.BaseHp, ProgressionMath.HpExponent);
    public int MaxMana => ProgressionMath.MaxManaForLevel(level, ProgressionMath.BaseMana, ProgressionMath.ManaExponent);
    public int Attack => ProgressionMath.AttackForLevel(level, baseAttack, attackGrowthBase);
    public int Hp => hp;
    public int Mana => mana;
    public float ManaRegenerationPerSecond => manaRegenerationPerSecond;
    public int Barrier => barrier;
    public int MagicalBarrier => magicalBarrier;
    public int IceBarrier => iceBarrier;
    public int FireLevel => fireLevel;
    public int IceLevel => iceLevel;
    public int DisintegrationLevel => disintegrationLevel;
    public int DefenseLevel => defenseLevel;
    public bool IsDead => hp <= 0;

    private void Awake()
    {
        // Runs before RestoreFully, so whatever it changes is in place when hp and mana are filled
        // to their maxima.
        PlayerProgression.ApplyTo(this);
        if (manaBar == null)
        {
            // Falls back to a scene object by name when the mana bar isn't assigned.
            GameObject manaBarObject = GameObject.Find("mp_bar");
            if (manaBarObject != null)
            {
                manaBar = manaBarObject.GetComponent<Image>();
            }
        }

        ResolveBarrierVisuals();
        ResolveBarrierUi();
        ResolveMetronome();
        RestoreFully();
    }

    private void OnEnable()
    {
        // The subscription is paired with the unsubscribe in OnDisable, so re-enabling doesn't add
        // a second handler.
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
        // While mana is full or regeneration is off, the fraction is discarded so it doesn't carry
        // into the next regeneration.
        if (mana >= MaxMana || manaRegenerationPerSecond <= 0f)
        {
            accumulatedManaRegeneration = 0f;
            return;
        }

        accumulatedManaRegeneration += manaRegenerationPerSecond * Time.deltaTime;
        // Only whole points are applied. For example, 5 per second at 60 fps adds about 0.083 per
        // frame, so roughly every 12th frame restores 1 point and keeps the remainder.
        int wholeMana = Mathf.FloorToInt(accumulatedManaRegeneration);
        if (wholeMana <= 0)
        {
            return;
        }

        accumulatedManaRegeneration -= wholeMana;
        RestoreMana(wholeMana);
    }

    /// <summary>
    /// Rising fills snap immediately; falling fills ease towards the target.
    /// </summary>
    private void LateUpdate()
    {
        // The mana bar isn't animated here because RefreshUi sets its fill directly.
        AnimateBar(hpBar, targetHpFill, ref hpFillVelocity);
        AnimateBar(magicalBarrierBar, GetBarrierFill(magicalBarrier, magicalBarrierCapacity), ref magicalBarrierFillVelocity);
        AnimateBar(iceBarrierBar, GetBarrierFill(iceBarrier, iceBarrierCapacity), ref iceBarrierFillVelocity);
    }

    public bool SpendMana(int amount)
    {
        // Negative amounts count as zero; when mana is short, the method returns false and changes
        // nothing.
        amount = Mathf.Max(0, amount);
        if (mana < amount)
        {
            return false;
        }

        mana -= amount;
        onManaChanged?.Invoke(mana);
        RefreshUi();
        return true;
    }

    public void RestoreMana(int amount)
    {
        // Clamped to MaxMana; no event or refresh happens when nothing changes, for example when
        // mana is already full.
        int newMana = Mathf.Clamp(mana + Mathf.Max(0, amount), 0, MaxMana);
        if (newMana == mana)
        {
            return;
        }

        mana = newMana;
        onManaChanged?.Invoke(mana);
        RefreshUi();
    }

    public void TakeDamage(int amount)
    {
        TakeDamage(amount, false);
    }

    public void TakeDamage(int amount, bool bypassBarrier)
    {
        // Dead players ignore damage, so onDeath fires only on the hit that brings hp to 0.
        if (IsDead)
        {
            return;
        }

        int damage = Mathf.Max(0, amount);
        // When bypassing, both pools and the barrier total stay as they were.
        if (!bypassBarrier)
        {
            // The magical barrier absorbs first, then the ice barrier; for example, 18 damage
            // against 10 magical and 5 ice empties both pools and takes 3 hp.
            damage = AbsorbDamage(ref magicalBarrier, damage);
            damage = AbsorbDamage(ref iceBarrier, damage);
            barrier = magicalBarrier + iceBarrier;
        }

        hp = Mathf.Max(0, hp - damage);
        // These events fire even when the hit changed nothing, such as a zero or fully absorbed
        // hit.
        onBarrierChanged?.Invoke(barrier);
        onHpChanged?.Invoke(hp);
        RefreshUi();
        // Hides the visuals and bar of any pool that was emptied and resets that pool's capacity.
        RefreshBarrierVisibility();
        if (IsDead)
        {
            onDeath?.Invoke();
        }
    }

    public void AddBarrier(int amount)
    {
        AddBarrier(amount, BarrierVisualType.Magical);
    }

    public void AddBarrier(int amount, BarrierVisualType visualType)
    {
        // Value and capacity grow together. Adding 20 to an empty pool shows 20/20; after 5 damage
        // it shows 15/20 = 0.75, and adding 10 then shows 25/30.
        amount = Mathf.Max(0, amount);
        if (visualType == BarrierVisualType.Ice)
        {
            iceBarrier += amount;
            iceBarrierCapacity += amount;
        }
        else
        {
            magicalBarrier += amount;
            magicalBarrierCapacity += amount;
        }

        barrier = magicalBarrier + iceBarrier;
        RefreshBarrierVisibility();
        onBarrierChanged?.Invoke(barrier);
        RefreshUi();
    }

    public void Heal(int amount)
    {
        // Clamped between 0 and MaxHp; the event fires even if hp didn't change.
        hp = Mathf.Clamp(hp + Mathf.Max(0, amount), 0, MaxHp);
        onHpChanged?.Invoke(hp);
        RefreshUi();
    }

    public void SetLevel(int value, bool restore = false)
    {
        // level changes MaxMana and Attack but not MaxHp. Without restore, hp and mana are only
        // capped to the new maxima, with no events or UI refresh.
        level = ProgressionMath.ClampPlayerLevel(value);
        if (restore)
        {
            RestoreFully();
            return;
        }

        hp = Mathf.Min(hp, MaxHp);
        mana = Mathf.Min(mana, MaxMana);
    }

    public void ApplyProgression(int playerLevel, int hpLevel, int flameLevel, int iceSpellLevel, int defenseSpellLevel, int chaosLevel)
    {
        // Only stores the clamped levels, with spell levels raised to at least 1; current hp, mana
        // and the UI aren't updated here.
        level = ProgressionMath.ClampPlayerLevel(playerLevel);
        hpUpgradeLevel = Mathf.Clamp(hpLevel, 1, PlayerProgression.MaxHpLevel);
        fireLevel = Mathf.Clamp(flameLevel, 1, PlayerProgression.MaxElementLevel);
        iceLevel = Mathf.Clamp(iceSpellLevel, 1, PlayerProgression.MaxElementLevel);
        defenseLevel = Mathf.Clamp(defenseSpellLevel, 1, PlayerProgression.MaxElementLevel);
        disintegrationLevel = Mathf.Clamp(chaosLevel, 1, PlayerProgression.MaxElementLevel);
    }

    public void RestoreFully()
    {
        hp = MaxHp;
        mana = MaxMana;
        // All barrier pools and their capacities are cleared along with the refill.
        barrier = 0;
        magicalBarrier = 0;
        iceBarrier = 0;
        magicalBarrierCapacity = 0;
        iceBarrierCapacity = 0;
        onHpChanged?.Invoke(hp);
        onManaChanged?.Invoke(mana);
        onBarrierChanged?.Invoke(barrier);
        RefreshUi();
    }

    /// <summary>
    /// Writes every bar's fill straight to its current value and zeroes the animation velocities,
    /// so LateUpdate has nothing left to ease.
    /// </summary>
    public void SnapBarsToCurrentValues()
    {
        RefreshUi();
        if (hpBar != null)
        {
            hpBar.fillAmount = targetHpFill;
        }

        if (manaBar != null)
        {
            manaBar.fillAmount = MaxMana > 0 ? Mathf.Clamp01((float)mana / MaxMana) : 0f;
        }

        if (magicalBarrierBar != null)
        {
            magicalBarrierBar.fillAmount = GetBarrierFill(magicalBarrier, magicalBarrierCapacity);
        }

        if (iceBarrierBar != null)
        {
            iceBarrierBar.fillAmount = GetBarrierFill(iceBarrier, iceBarrierCapacity);
        }

        hpFillVelocity = 0f;
        magicalBarrierFillVelocity = 0f;
        iceBarrierFillVelocity = 0f;
        barsInitialized = true;
    }

    private void RefreshUi()
    {
        // For hp this only sets the animation target. The hp bar itself is written here once, on
        // the first refresh, and after that LateUpdate eases it.
        targetHpFill = MaxHp > 0 ? Mathf.Clamp01((float)hp / MaxHp) : 0f;
        float manaFill = MaxMana > 0 ? Mathf.Clamp01((float)mana / MaxMana) : 0f;
        if (manaBar != null)
        {
            manaBar.fillAmount = manaFill;
        }

        if (!barsInitialized)
        {
            if (hpBar != null)
            {
                hpBar.fillAmount = targetHpFill;
            }

            barsInitialized = true;
        }

        RefreshBarrierVisibility();
    }

    private void AnimateBar(Image bar, float target, ref float velocity)
    {
        if (bar == null)
        {
            return;
        }

        // Rising or equal fills are written directly with the velocity cleared; only drops are
        // smoothed.
        if (target >= bar.fillAmount)
        {
            bar.fillAmount = target;
            velocity = 0f;
            return;
        }

        // An infinite max speed leaves the smoothing time as the only limit, and the frame's
        // deltaTime drives each step.
        bar.fillAmount = Mathf.SmoothDamp(bar.fillAmount, target, ref velocity, Mathf.Max(0.01f, barAnimationSmoothTime), float.PositiveInfinity, Time.deltaTime);
    }

    private void ResolveBarrierVisuals()
    {
        if (magicalBarrierVisual != null && iceBarrierVisual != null)
        {
            return;
        }

        // Includes inactive objects, since the barrier visuals are hidden while their pool is
        // empty; with no sort order, the first name match found is kept.
        Transform[] transforms = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        for (int index = 0; index < transforms.Length; index++)
        {
            if (magicalBarrierVisual == null && transforms[index].name == "defense_base_spr")
            {
                magicalBarrierVisual = transforms[index].gameObject;
            }
            else if (iceBarrierVisual == null && transforms[index].name == "defense_ice_spr")
            {
                iceBarrierVisual = transforms[index].gameObject;
            }
        }
    }

    private void ResolveBarrierUi()
    {
        // Scans every Transform in the scene on each call, even when all four fields are set;
        // fields that are already set are kept.
        foreach (Transform candidate in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            GameObject candidateObject = candidate.gameObject;
            switch (candidateObject.name)
            {
                case "bar_bg_defense":
                    if (magicalBarrierBarRoot == null)
                    {
                        magicalBarrierBarRoot = candidateObject;
                    }
                    break;
                case "bar_bg_defense_ice":
                    if (iceBarrierBarRoot == null)
                    {
                        iceBarrierBarRoot = candidateObject;
                    }
                    break;
                case "bar_barrier_base":
                    if (magicalBarrierBar == null)
                    {
                        magicalBarrierBar = candidateObject.GetComponent<Image>();
                    }
                    break;
                case "bar_ice":
                    if (iceBarrierBar == null)
                    {
                        iceBarrierBar = candidateObject.GetComponent<Image>();
                    }
                    break;
            }
        }
    }

    private void RefreshBarrierVisibility()
    {
        ResolveBarrierVisuals();
        ResolveBarrierUi();
        bool hasMagicalBarrier = magicalBarrier > 0;
        bool hasIceBarrier = iceBarrier > 0;
        if (magicalBarrierVisual != null)
        {
            magicalBarrierVisual.SetActive(hasMagicalBarrier);
        }

        if (iceBarrierVisual != null)
        {
            iceBarrierVisual.SetActive(hasIceBarrier);
        }

        if (magicalBarrierBarRoot != null)
        {
            magicalBarrierBarRoot.SetActive(hasMagicalBarrier);
        }

        if (iceBarrierBarRoot != null)
        {
            iceBarrierBarRoot.SetActive(hasIceBarrier);
        }

        // An emptied pool restarts its capacity, so the next AddBarrier shows a full bar.
        if (!hasMagicalBarrier)
        {
            magicalBarrierCapacity = 0;
            magicalBarrierFillVelocity = 0f;
        }

        if (!hasIceBarrier)
        {
            iceBarrierCapacity = 0;
            iceBarrierFillVelocity = 0f;
        }
    }

    private static int AbsorbDamage(ref int shield, int incomingDamage)
    {
        // The shield absorbs up to its value. Shield 10 against 4 damage leaves shield 6 and
        // returns 0; against 14 damage it leaves 0 and returns 4.
        int absorbed = Mathf.Min(shield, incomingDamage);
        shield -= absorbed;
        return incomingDamage - absorbed;
    }

    private static float GetBarrierFill(int value, int capacity)
    {
        // No capacity means an empty pool, which is shown as a fill of 0.
        if (capacity <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp01((float)value / capacity);
    }

    private void ResolveMetronome()
    {
        if (metronome == null)
        {
            // Only used when no metronome is assigned; it takes the first one found in the scene.
            metronome = FindFirstObjectByType<PingPongMetronomeUI>();
        }
    }

    private void HandleMetronomeTick(long tick)
    {
        // Skips dead or full players, so no hp event fires on those beats.
        if (IsDead || hp >= MaxHp)
        {
            return;
        }

        Heal(ProgressionMath.HpRegenerationPerTick(MaxHp, hpRegenerationPerTick));
    }

    private void OnValidate()
    {
        // Applies the same clamps as ApplyProgression to inspector edits.
        level = ProgressionMath.ClampPlayerLevel(level);
        hpUpgradeLevel = Mathf.Clamp(hpUpgradeLevel, 1, PlayerProgression.MaxHpLevel);
        fireLevel = Mathf.Clamp(fireLevel, 1, PlayerProgression.MaxElementLevel);
        iceLevel = Mathf.Clamp(iceLevel, 1, PlayerProgression.MaxElementLevel);
        defenseLevel = Mathf.Clamp(defenseLevel, 1, PlayerProgression.MaxElementLevel);
        disintegrationLevel = Mathf.Clamp(disintegrationLevel, 1, PlayerProgression.MaxElementLevel);
        baseAttack = Mathf.Max(0, baseAttack);
        attackGrowthBase = Mathf.Max(0f, attackGrowthBase);
        manaRegenerationPerSecond = Mathf.Max(0f, manaRegenerationPerSecond);
        hpRegenerationPerTick = Mathf.Max(0f, hpRegenerationPerTick);
        barAnimationSmoothTime = Mathf.Max(0.01f, barAnimationSmoothTime);
    }
}
