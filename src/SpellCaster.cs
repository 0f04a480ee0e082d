/*
 * Reads the Q, W, E and R keys each frame and accepts a press only when it falls in the current
 * beat's hit window. That window comes from a PingPongMetronomeUI when one is present, or
 * otherwise from a fallback beat grid on the audio DSP clock. Each accepted element costs mana and
 * joins a combination. The combination is cast when a beat is skipped, when it reaches the maximum
 * length, or when mana runs out. Casting first rejects forbidden pairs, then looks up a recipe or
 * an all-same-element rule, and builds a SpellPayload. That payload is released after a
 * cast-animation delay, either onto the player as a heal or barrier or onto the Castle as damage.
 * The beat fields shared by TryPress, CastAfterSkippedBeat and CastCombination decide which
 * presses belong together, and RestartMetronome resets them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class SpellCaster : MonoBehaviour
{
    /// <summary>
    /// Raised from CastCombination after the forbidden-pair check passes but before any recipe
    /// lookup, so it also fires for combinations that match no spell.
    /// </summary>
    public event Action<IReadOnlyList<Element>> CombinationCast;

    [Header("Metronome")]
    [SerializeField] private PingPongMetronomeUI metronome;
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip tickSound;

    [Header("Legacy metronome fallback")]
    [SerializeField, Min(1f)] private float beatsPerMinute = 100f;
    /// <summary>
    /// Fallback tolerance in seconds on either side of a beat; a press whose absolute offset from
    /// the nearest beat is at most this value counts as a hit.
    /// </summary>
    [SerializeField, Range(0.02f, 0.3f)] private float timingWindow = 0.12f;

    [Header("Timing indicator")]
    [SerializeField] private GameObject timingIndicator;

    [Header("Spell book")]
    [SerializeField, Min(1)] private int manaUnit = 10;
    [SerializeField] private List<SpellRecipe> recipes = new List<SpellRecipe>();
    [SerializeField] private Player player;
    [SerializeField] private Castle target;
    [SerializeField] private SpellProjectileLauncher projectileLauncher;

    [Header("Player cast animation")]
    [SerializeField] private Animator playerAnimator;
    /// <summary>
    /// Seconds from starting the "cast" animation state to invoking the spell;
    /// castAnimationDuration is the total time before the animator returns to the "player" state.
    /// </summary>
    [SerializeField, Min(0f)] private float spellReleaseDelay = 0.483f;
    [SerializeField, Min(0f)] private float castAnimationDuration = 0.9f;

    [Header("Keyboard visual feedback")]
    [SerializeField] private RectTransform flameKeyVisual;
    [SerializeField] private RectTransform iceKeyVisual;
    [SerializeField] private RectTransform barrierKeyVisual;
    [SerializeField] private RectTransform chaosKeyVisual;
    /// <summary>
    /// Applied to the captured rest scale and to the RGB channels of the rest color while a key is
    /// held; alpha is left unchanged.
    /// </summary>
    [SerializeField, Range(0.5f, 1f)] private float pressedVisualScale = 0.92f;
    [SerializeField, Range(0f, 1f)] private float pressedVisualBrightness = 0.6f;
    [SerializeField, Min(1f)] private float keyVisualTransitionSpeed = 24f;

    [Header("Events")]
    [SerializeField] private UnityEvent onBeat;
    [SerializeField] private ElementEvent onElementPressed;
    [SerializeField] private TimingEvent onTimingHit;
    [SerializeField] private UnityEvent onTimingMiss;
    [SerializeField] private SpellEvent onSpellCast;
    [SerializeField] private SpellEvent onSpellBlocked;

    [Header("Debug")]
    [SerializeField] private bool logToConsole;

    /// <summary>
    /// Elements accepted for the spell being built; only CastCombination and RestartMetronome empty
    /// it.
    /// </summary>
    private readonly List<Element> combination = new List<Element>();
    /// <summary>
    /// DSP time of beat 0 on the fallback grid.
    /// </summary>
    private double firstBeatTime;
    /// <summary>
    /// Last fallback beat that already played its tick and onBeat, so each beat notifies once.
    /// </summary>
    private long lastBeatNotified = -1;
    /// <summary>
    /// Beat of the last accepted press; a second press on the same beat is treated as a miss.
    /// </summary>
    private long lastAcceptedBeat = long.MinValue;
    /// <summary>
    /// Beat of the newest element in combination, or long.MinValue when there is none; the next
    /// element must land exactly one beat later to extend the same spell.
    /// </summary>
    private long lastCombinationBeat = long.MinValue;
    private bool indicatorIsVisible;

    private KeyVisualState flameKeyState;
    private KeyVisualState iceKeyState;
    private KeyVisualState barrierKeyState;
    private KeyVisualState chaosKeyState;

    public float BeatsPerMinute
    {
        get => metronome != null ? metronome.BeatsPerMinute : beatsPerMinute;
        set
        {
            // Clamped to at least 1 so the fallback division in SecondsPerBeat cannot divide by
            // zero. Without a metronome the grid is restarted, which also discards any partial
            // combination.
            beatsPerMinute = Mathf.Max(1f, value);
            if (metronome != null)
                metronome.BeatsPerMinute = beatsPerMinute;
            else
                RestartMetronome();
        }
    }

    public float SecondsPerBeat => metronome != null
        ? metronome.SecondsPerBeat
        : 60f / beatsPerMinute;

    public IReadOnlyList<Element> CurrentCombination => combination;
    public IReadOnlyList<SpellRecipe> Recipes => recipes;

    public bool CanPressNow
    {
        get
        {
            // The same three conditions TryPress checks, evaluated without consuming the beat, so
            // the metronome display and the indicator match what a press would do.
            GetNearestBeat(out var beat, out var error, out _);
            bool insideHit = metronome != null
                ? metronome.IsInsideHitZone
                : error <= timingWindow;
            return beat >= 0 && insideHit && beat != lastAcceptedBeat;
        }
    }

    public float BeatProgress
    {
        get
        {
            if (metronome != null)
                return metronome.BeatProgress;

            // Fractional part of elapsed beats, always in [0, 1). For example, 2.3 beats gives
            // 0.3, and -0.25 before the first beat gives 0.75.
            double progress = (AudioSettings.dspTime - firstBeatTime) / SecondsPerBeat;
            return (float)(progress - Math.Floor(progress));
        }
    }

    private void Awake()
    {
        // Unassigned references are filled by scene search, and an empty recipe list is replaced
        // by the defaults.
        if (player == null) player = FindFirstObjectByType<Player>();
        if (target == null) target = FindFirstObjectByType<Castle>();
        if (projectileLauncher == null) projectileLauncher = FindFirstObjectByType<SpellProjectileLauncher>();
        if (metronome == null) metronome = FindFirstObjectByType<PingPongMetronomeUI>();
        if (playerAnimator == null && player != null) playerAnimator = player.GetComponentInChildren<Animator>(true);
        if (recipes == null || recipes.Count == 0) recipes = CreateDefaultRecipes();
        // Rest scale and color are captured once here; easing and restoring always target these
        // values, so repeated presses never compound.
        flameKeyState = CreateKeyVisualState(flameKeyVisual);
        iceKeyState = CreateKeyVisualState(iceKeyVisual);
        barrierKeyState = CreateKeyVisualState(barrierKeyVisual);
        chaosKeyState = CreateKeyVisualState(chaosKeyVisual);
    }

    private void OnEnable()
    {
        // Subscribed here and removed in OnDisable, so a disabled caster raises no onBeat.
        if (metronome != null)
            metronome.CenterReached += HandleMetronomeCenter;

        RestartMetronome();
    }

    private void OnDisable()
    {
        if (metronome != null)
            metronome.CenterReached -= HandleMetronomeCenter;
        // While disabled, the metronome is told no press is possible and keys return to their rest
        // look.
        if (metronome != null)
            metronome.SetCastAvailable(false);
        RestoreKeyVisual(flameKeyState);
        RestoreKeyVisual(iceKeyState);
        RestoreKeyVisual(barrierKeyState);
        RestoreKeyVisual(chaosKeyState);
        SetIndicatorVisible(false);
    }

    private void LateUpdate()
    {
        // Runs after Update has handled this frame's presses, so a beat just consumed shows as
        // unavailable right away.
        if (metronome != null)
            metronome.SetCastAvailable(CanPressNow);
    }

    private void Update()
    {
        // With a metronome, beats arrive through CenterReached; only the fallback polls the DSP
        // clock.
        if (metronome == null)
            UpdateBeat();

        UpdateTimingIndicator();

        var keyboard = Keyboard.current;
        UpdateKeyVisuals(keyboard);
        // If several keys land in one frame, the first accepted one in Q, W, E, R order takes the
        // beat. The rest then see beat == lastAcceptedBeat and count as misses.
        if (keyboard != null)
        {
            if (keyboard.qKey.wasPressedThisFrame)
                TryPress(Element.Flame);
            if (keyboard.wKey.wasPressedThisFrame)
                TryPress(Element.Ice);
            if (keyboard.eKey.wasPressedThisFrame)
                TryPress(Element.Barrier);
            if (keyboard.rKey.wasPressedThisFrame)
                TryPress(Element.Chaos);
        }

        // Checked after input, so a press landing on the expected beat this frame extends the
        // combination before the skip test can cast it.
        CastAfterSkippedBeat();
    }

    private void UpdateKeyVisuals(Keyboard keyboard)
    {
        // Frame-rate independent easing. At speed 24 and 60 fps, blend = 1 - e^-0.4 ≈ 0.33, so
        // each frame closes about a third of the gap. Unscaled time keeps it moving when the time
        // scale is zero.
        float blend = 1f - Mathf.Exp(-keyVisualTransitionSpeed * Time.unscaledDeltaTime);
        UpdateKeyVisual(flameKeyState, keyboard != null && keyboard.qKey.isPressed, blend);
        UpdateKeyVisual(iceKeyState, keyboard != null && keyboard.wKey.isPressed, blend);
        UpdateKeyVisual(barrierKeyState, keyboard != null && keyboard.eKey.isPressed, blend);
        UpdateKeyVisual(chaosKeyState, keyboard != null && keyboard.rKey.isPressed, blend);
    }

    private void UpdateKeyVisual(KeyVisualState state, bool pressed, float blend)
    {
        // Keys with no assigned visual have a null state and are skipped.
        if (state == null || state.Transform == null)
            return;

        Vector3 targetScale = state.RestScale * (pressed ? pressedVisualScale : 1f);
        state.Transform.localScale = Vector3.Lerp(state.Transform.localScale, targetScale, blend);

        if (state.Graphic == null)
            return;

        Color targetColor = state.RestColor;
        if (pressed)
        {
            targetColor.r *= pressedVisualBrightness;
            targetColor.g *= pressedVisualBrightness;
            targetColor.b *= pressedVisualBrightness;
        }

        state.Graphic.color = Color.Lerp(state.Graphic.color, targetColor, blend);
    }

    private static KeyVisualState CreateKeyVisualState(RectTransform visual)
    {
        if (visual == null)
            return null;

        // When there is no Graphic, only scale is animated; the white RestColor is then never
        // applied.
        Graphic graphic = visual.GetComponent<Graphic>();
        return new KeyVisualState
        {
            Transform = visual,
            Graphic = graphic,
            RestScale = visual.localScale,
            RestColor = graphic != null ? graphic.color : Color.white
        };
    }

    private static void RestoreKeyVisual(KeyVisualState state)
    {
        if (state == null || state.Transform == null)
            return;

        state.Transform.localScale = state.RestScale;
        if (state.Graphic != null)
            state.Graphic.color = state.RestColor;
    }

    public void RestartMetronome()
    {
        if (metronome != null)
            metronome.Restart();

        // Beat 0 is placed one full beat after now, giving lead time before the first hit window.
        firstBeatTime = AudioSettings.dspTime + SecondsPerBeat;
        lastBeatNotified = -1;
        lastAcceptedBeat = long.MinValue;
        lastCombinationBeat = long.MinValue;
        combination.Clear();
        UpdateTimingIndicator();
    }

    private void UpdateBeat()
    {
        double now = AudioSettings.dspTime - firstBeatTime;
        if (now < 0) return;

        // At 100 BPM (0.6 s per beat), 1.5 s elapsed gives beat 2. If several beats pass within
        // one frame, only the latest one ticks.
        long beatIndex = (long)Math.Floor(now / SecondsPerBeat);
        if (beatIndex <= lastBeatNotified) return;

        lastBeatNotified = beatIndex;
        if (audioSource != null && tickSound != null) audioSource.PlayOneShot(tickSound);
        onBeat?.Invoke();
    }

    public bool TryPress(Element element)
    {
        GetNearestBeat(out var beat, out var error, out var signedError);
        bool insideHit = metronome != null
            ? metronome.IsInsideHitZone
            : error <= timingWindow;

        // A negative beat means the nearest fallback beat is still before beat 0.
        if (beat < 0 || !insideHit || beat == lastAcceptedBeat)
        {
            if (logToConsole) Debug.LogWarning($"Miss: {element}, offset {signedError:0.000}s", this);
            onTimingMiss?.Invoke();
            return false;
        }

        // Mana is checked only after timing passes. On failure, any partial combination is cast at
        // once, and the beat stays unconsumed so another press on it can still try.
        int manaCost = GetManaUnits(element) * manaUnit;
        if (player != null && !player.SpendMana(manaCost))
        {
            if (logToConsole) Debug.LogWarning($"Not enough mana for {element} ({manaCost})", this);
            if (combination.Count > 0) CastCombination();
            onTimingMiss?.Invoke();
            return false;
        }

        // Only immediately consecutive accepted beats belong to one spell.
        if (combination.Count > 0 && beat > lastCombinationBeat + 1L)
            CastCombination();

        // For example, with the last element on beat 7, a press on beat 8 appends to the spell. A
        // press on beat 10 first casts the old combination and then starts a new one with this
        // element.
        lastAcceptedBeat = beat;
        lastCombinationBeat = beat;
        combination.Add(element);
        onElementPressed?.Invoke(element);
        onTimingHit?.Invoke(error);
        UpdateTimingIndicator();

        if (logToConsole) Debug.Log("Combination: " + FormatCombination(combination), this);

        // Casting when mana reaches 0 avoids waiting for a skipped beat when no further press
        // could pay.
        if (combination.Count >= SpellResolver.MaximumCombinationLength || (player != null && player.Mana == 0))
            CastCombination();

        return true;
    }

    private void CastAfterSkippedBeat()
    {
        if (combination.Count == 0) return;

        // With a metronome, the spell is cast once the nearest beat is past the expected one. It
        // is also cast when the nearest beat is the expected one but the offset is on the late
        // side outside the hit zone, meaning that beat's window has closed.
        if (metronome != null)
        {
            GetNearestBeat(out var beat, out var error, out var signedError);
            long expectedBeat = lastCombinationBeat + 1L;
            if (beat > expectedBeat || (beat == expectedBeat && signedError > 0f && !metronome.IsInsideHitZone))
                CastCombination();
            return;
        }

        // For example, with firstBeatTime 10.0, 0.6 s per beat and the last element on beat 4, the
        // next beat is at 13.0, so the cast happens after 13.12 with the default window.
        double nextBeat = firstBeatTime + (lastCombinationBeat + 1L) * SecondsPerBeat;
        if (AudioSettings.dspTime > nextBeat + timingWindow)
            CastCombination();
    }

    private void CastCombination()
    {
        if (combination.Count == 0) return;

        // The combination is copied and cleared before any handler runs, so presses or casts
        // triggered from callbacks start a fresh combination.
        var elements = combination.ToArray();
        string combinationText = FormatCombination(elements);
        combination.Clear();
        lastCombinationBeat = long.MinValue;

        if (CombatMath.ContainsForbiddenPair(elements))
        {
            // Blocked combinations report a fixed message and apply no effect.
            onSpellBlocked?.Invoke("\u041d\u0435\u0441\u043e\u0432\u043c\u0435\u0441\u0442\u0438\u043c\u044b\u0435 \u0441\u0442\u0438\u0445\u0438\u0438");
            if (logToConsole) Debug.LogWarning("Spell blocked: " + combinationText + " (Несовместимые стихии)", this);
            return;
        }

        CombinationCast?.Invoke(elements);

        // A recipe match takes precedence; the repeated-element rule applies only when no recipe
        // matches. Anything else only logs.
        var recipe = FindRecipe(elements);
        if (recipe == null
            && TryApplyRepeatedElementSpell(elements, out string repeatedName, out int repeatedPower, out bool repeatedBarrier))
        {
            onSpellCast?.Invoke(repeatedName);
            LogSpellResult(repeatedName, elements.Length, repeatedPower, repeatedBarrier);
            return;
        }

        if (recipe == null)
        {
            if (logToConsole) Debug.LogWarning("Unknown spell: " + combinationText, this);
            return;
        }

        int power = Apply(recipe, elements);
        onSpellCast?.Invoke(recipe.SpellName);
        // The combination length is reported as the spell level.
        LogSpellResult(recipe.SpellName, elements.Length, power, recipe.Effect == SpellRecipe.EffectType.Barrier, recipe.Effect == SpellRecipe.EffectType.Heal);
    }

    /// <summary>
    /// The first matching recipe in list order wins, and null entries are skipped.
    /// </summary>
    public SpellRecipe FindRecipe(IReadOnlyList<Element> value)
    {
        for (int i = 0; i < recipes.Count; i++)
            if (recipes[i] != null && recipes[i].Matches(value)) return recipes[i];
        return null;
    }

    private int Apply(SpellRecipe recipe, IReadOnlyList<Element> elements)
    {
        if (player == null) return 0;

        // For example, attack 20 with multiplier 1.5 gives power 30. The payload is built from
        // this power before the heal branch replaces it.
        int power = Mathf.RoundToInt(player.Attack * recipe.PowerMultiplier);
        SpellPayload payload = CreateSpellPayload(elements, power, recipe.Effect);

        if (recipe.Effect == SpellRecipe.EffectType.Heal)
        {
            power = CombatMath.HealingAmount(player.MaxHp, player.FireLevel, player.DefenseLevel, elements.Count);
            // Effects are deferred to the animation's release point; the closures capture the
            // power and payload computed now.
            PlayCastThen(() =>
            {
                if (player != null) player.Heal(power);
                projectileLauncher?.TryPlayPlayerSpellEffect(elements);
            });
            return power;
        }

        if (recipe.Effect == SpellRecipe.EffectType.Barrier)
        {
            PlayCastThen(() =>
            {
                if (player != null) player.AddBarrier(Mathf.CeilToInt(payload.PlayerBarrier), GetBarrierVisualType(elements));
                projectileLauncher?.TryPlayPlayerSpellEffect(elements);
            });
        }
        else
        {
            DealDamageOnImpact(elements, payload);
        }

        return power;
    }

    private bool TryApplyRepeatedElementSpell(IReadOnlyList<Element> elements, out string spellName, out int power, out bool createsBarrier)
    {
        spellName = null;
        power = 0;
        createsBarrier = false;

        if (player == null || elements == null || elements.Count < 2)
            return false;

        // Every element must equal the first, and at least two are required, so single presses
        // fall through to the recipes.
        Element element = elements[0];
        for (int i = 1; i < elements.Count; i++)
        {
            if (elements[i] != element)
                return false;
        }

        int elementLevel = element switch
        {
            Element.Flame => player.FireLevel,
            Element.Ice => player.IceLevel,
            Element.Barrier => player.DefenseLevel,
            Element.Chaos => player.DisintegrationLevel,
            _ => 0
        };

        float repetitionMultiplier = CombatMath.RepetitionMultiplier(elements.Count, CombatMath.DefaultRepetitionFactor);
        // Each level above 1 adds a factor of 1.15, and levels below 1 count as 1. For example,
        // level 3 gives 1.15² = 1.3225.
        float levelMultiplier = Mathf.Pow(1.15f, Mathf.Max(1, elementLevel) - 1);
        float rawPower = player.Attack * repetitionMultiplier * levelMultiplier;
        // Guards the float-to-int conversion: large values saturate at int.MaxValue and negative
        // results become 0.
        power = rawPower >= int.MaxValue ? int.MaxValue : Mathf.Max(0, Mathf.RoundToInt(rawPower));

        SpellPayload payload = CreateSpellPayload(elements, power);
        createsBarrier = element == Element.Barrier;

        if (createsBarrier)
        {
            PlayCastThen(() =>
            {
                if (player != null)
                    player.AddBarrier(Mathf.CeilToInt(payload.PlayerBarrier), GetBarrierVisualType(elements));
                projectileLauncher?.TryPlayPlayerSpellEffect(elements);
            });
        }
        else
        {
            DealDamageOnImpact(elements, payload);
        }

        // The display name followed by × and the repeat count.
        spellName = $"{GetElementDisplayName(element)} ×{elements.Count}";
        return true;
    }

    /// <summary>
    /// The launcher's settings decide the payload when they are present. Otherwise a barrier
    /// effect, or a barrier primary element when no effect is given, puts power only in the fourth
    /// field, and anything else puts it in the first three.
    /// </summary>
    private SpellPayload CreateSpellPayload(IReadOnlyList<Element> elements, int power, SpellRecipe.EffectType? effect = null)
    {
        if (projectileLauncher != null && projectileLauncher.Settings != null)
            return projectileLauncher.Settings.GetPlayerSpell(elements).CreatePayload(power);

        bool barrier = effect == SpellRecipe.EffectType.Barrier
            || SpellProjectileSettings.GetPrimaryElement(elements) == Element.Barrier;

        return barrier
            ? new SpellPayload(0f, 0f, 0f, power)
            : new SpellPayload(power, power, power, 0f);
    }

    private void DealDamageOnImpact(IReadOnlyList<Element> elements, SpellPayload payload)
    {
        // A local function, so the same damage step is either handed to the launcher as its hit
        // callback or run immediately when there is no launcher or the launch fails.
        void DealDamageOnProjectileHit()
        {
            if (target != null)
                target.ApplyDamage(payload);
        }

        PlayCastThen(() =>
        {
            if (projectileLauncher != null && projectileLauncher.TryLaunchPlayerSpell(elements, DealDamageOnProjectileHit))
                return;

            DealDamageOnProjectileHit();
        });
    }

    private void PlayCastThen(Action releaseSpell)
    {
        if (releaseSpell == null) return;

        // The animator lookup is retried in case the player gained one after Awake. With none
        // found, the spell is released in the same frame.
        if (playerAnimator == null && player != null)
            playerAnimator = player.GetComponentInChildren<Animator>(true);

        if (playerAnimator == null)
        {
            releaseSpell();
            return;
        }

        StartCoroutine(PlayCastRoutine(releaseSpell));
    }

    private IEnumerator PlayCastRoutine(Action releaseSpell)
    {
        playerAnimator.Play("cast", 0, 0f);

        // With the defaults, the spell releases at 0.483 s and the "player" state returns 0.417 s
        // later. If the delay exceeds the duration, the state returns right after release.
        float releaseDelay = Mathf.Max(0f, spellReleaseDelay);
        if (releaseDelay > 0f)
            yield return new WaitForSeconds(releaseDelay);

        releaseSpell();

        float remainingDuration = Mathf.Max(0f, castAnimationDuration - releaseDelay);
        if (remainingDuration > 0f)
            yield return new WaitForSeconds(remainingDuration);

        if (playerAnimator != null)
            playerAnimator.Play("player", 0, 0f);
    }

    private void LogSpellResult(string spellName, int spellLevel, int power, bool createsBarrier, bool heals = false)
    {
        if (!logToConsole) return;
        string outcome = heals ? "лечение" : createsBarrier ? "блокирование" : "урон";
        Debug.Log($"<b>Заклинание:</b> {spellName} | lvl: {spellLevel} | {outcome}: {power}", this);
    }

    private static string GetElementDisplayName(Element element) => element switch
    {
        Element.Flame => "Пламя",
        Element.Ice => "Лёд",
        Element.Barrier => "Барьер",
        Element.Chaos => "Хаос",
        _ => element.ToString()
    };

    /// <summary>
    /// Any Ice in the combination selects the ice barrier look; otherwise the look is magical.
    /// </summary>
    private static Player.BarrierVisualType GetBarrierVisualType(IReadOnlyList<Element> elements)
    {
        if (elements != null)
        {
            for (int i = 0; i < elements.Count; i++)
                if (elements[i] == Element.Ice) return Player.BarrierVisualType.Ice;
        }

        return Player.BarrierVisualType.Magical;
    }

    private static int GetManaUnits(Element element) => element switch
    {
        Element.Barrier => 3,
        Element.Chaos => 2,
        _ => 1
    };

    private void GetNearestBeat(out long beat, out float error, out float signedError)
    {
        if (metronome != null)
        {
            metronome.GetNearestBeat(out beat, out error, out signedError);
            return;
        }

        // The nearest beat is found by rounding. A negative signedError means early and a positive
        // one means late. For example, 4.9 beats at 0.6 s per beat gives beat 5 and signedError
        // -0.06 s, inside the default window.
        double beatValue = (AudioSettings.dspTime - firstBeatTime) / SecondsPerBeat;
        beat = (long)Math.Round(beatValue);
        signedError = (float)(beatValue - beat) * SecondsPerBeat;
        error = Mathf.Abs(signedError);
    }

    /// <summary>
    /// Enum names joined by '-', for example "Flame-Ice".
    /// </summary>
    private static string FormatCombination(IReadOnlyList<Element> elements)
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < elements.Count; i++)
        {
            if (i > 0) text.Append('-');
            text.Append(elements[i]);
        }
        return text.ToString();
    }

    public enum Element { Flame, Ice, Barrier, Chaos }

    /// <summary>
    /// Per-key rest state captured in Awake and used as the target for easing and restoring.
    /// </summary>
    private sealed class KeyVisualState
    {
        public RectTransform Transform;
        public Graphic Graphic;
        public Vector3 RestScale;
        public Color RestColor;
    }

    [Serializable] public class ElementEvent : UnityEvent<Element> { }
    [Serializable] public class TimingEvent : UnityEvent<float> { }
    [Serializable] public class SpellEvent : UnityEvent<string> { }

    private void UpdateTimingIndicator()
    {
        // With a metronome, availability is shown through SetCastAvailable, so this indicator
        // stays hidden.
        if (metronome != null)
        {
            SetIndicatorVisible(false);
            return;
        }

        SetIndicatorVisible(CanPressNow);
    }

    /// <summary>
    /// The beat index passed by the metronome is not used.
    /// </summary>
    private void HandleMetronomeCenter(long _)
    {
        onBeat?.Invoke();
    }

    private void SetIndicatorVisible(bool visible)
    {
        // Ignored when the indicator is this object, since deactivating it would disable the
        // caster itself.
        if (timingIndicator == null || timingIndicator == gameObject) return;
        // Skips SetActive unless the requested state differs or the object was toggled elsewhere.
        if (indicatorIsVisible == visible && timingIndicator.activeSelf == visible) return;
        indicatorIsVisible = visible;
        timingIndicator.SetActive(visible);
    }

    /// <summary>
    /// Repeats the inspector attribute limits in code.
    /// </summary>
    private void OnValidate()
    {
        beatsPerMinute = Mathf.Max(1f, beatsPerMinute);
        timingWindow = Mathf.Clamp(timingWindow, 0.02f, 0.3f);
        manaUnit = Mathf.Max(1, manaUnit);
        pressedVisualScale = Mathf.Clamp(pressedVisualScale, 0.5f, 1f);
        pressedVisualBrightness = Mathf.Clamp01(pressedVisualBrightness);
        keyVisualTransitionSpeed = Mathf.Max(1f, keyVisualTransitionSpeed);
    }

    /// <summary>
    /// Editor Reset assigns references by scene search and reloads the default recipes.
    /// </summary>
    private void Reset()
    {
        player = FindFirstObjectByType<Player>();
        target = FindFirstObjectByType<Castle>();
        metronome = FindFirstObjectByType<PingPongMetronomeUI>();
        recipes = CreateDefaultRecipes();
    }

    /// <summary>
    /// Each recipe's mana value equals the sum of GetManaUnits over its sequence; for example,
    /// Barrier then Flame is 3 + 1 = 4.
    /// </summary>
    public static List<SpellRecipe> CreateDefaultRecipes() => new List<SpellRecipe>
    {
        Recipe("Пламя", 1, SpellRecipe.EffectType.Damage, 1f, Element.Flame),
        Recipe("Лёд", 1, SpellRecipe.EffectType.Damage, 1f, Element.Ice),
        Recipe("Барьер", 3, SpellRecipe.EffectType.Barrier, 1f, Element.Barrier),
        Recipe("Хаос", 2, SpellRecipe.EffectType.Damage, 1f, Element.Chaos),
        Recipe("Хилка", 4, SpellRecipe.EffectType.Heal, 1.5f, Element.Barrier, Element.Flame),
        Recipe("Ледяной барьер +", 4, SpellRecipe.EffectType.Barrier, 1.5f, Element.Barrier, Element.Ice),
        Recipe("Хаотическое пламя +", 3, SpellRecipe.EffectType.Damage, 1.5f, Element.Flame, Element.Chaos),
        Recipe("Хаотический лёд +", 3, SpellRecipe.EffectType.Damage, 1.5f, Element.Ice, Element.Chaos)
    };

    /// <summary>
    /// Reorders the arguments into the SpellRecipe constructor's order, with the sequence last so
    /// it can be passed as params.
    /// </summary>
    private static SpellRecipe Recipe(string name, int mana, SpellRecipe.EffectType effect, float power, params Element[] sequence)
        => new SpellRecipe(name, sequence, mana, effect, power);

}
