/*
 * Wires a scene's upgrade menu to the static PlayerProgression state. In Awake it finds objects by
 * name anywhere under the root transform, attaches or reuses Buttons, subscribes Refresh to
 * PlayerProgression.Changed and draws once. Clicks go to PurchaseUpgrade or UnlockDivineSpell,
 * which attempt the change, log a Russian message explaining the outcome and then call Refresh.
 * Refresh rebuilds every displayed value from progression state: the HP indicator sprite, level,
 * points, max HP and mana texts, element damage previews, button interactability and divine spell
 * lock images.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class UpgradeMenuController : MonoBehaviour
{
    [Header("HP upgrade indicator")]
    [SerializeField] private Image hpUpgradeIndicator;       // drag the hp_upgrade object here
    /// <summary>
    /// The four sprites map to indices 0 to 3 from GetHpUpgradeIndicatorIndex.
    /// </summary>
    [SerializeField] private Sprite level1Sprite;
    [SerializeField] private Sprite level2To5Sprite;
    [SerializeField] private Sprite level6To9Sprite;
    [SerializeField] private Sprite level10Sprite;

    /// <summary>
    /// Holds only tracks whose object was found, so Refresh never touches a missing button.
    /// </summary>
    private readonly Dictionary<UpgradeTrack, Button> upgradeButtons = new Dictionary<UpgradeTrack, Button>();
    /// <summary>
    /// Filled together with divineSpellSlots so both lists stay the same length; Refresh reads
    /// position i as spell i + 1.
    /// </summary>
    private readonly List<Button> divineSpellButtons = new List<Button>();
    private readonly List<Transform> divineSpellSlots = new List<Transform>();

    /// <summary>
    /// These stay null when their object is missing, and every use checks for that.
    /// </summary>
    private TMP_Text playerLevelText;
    private TMP_Text availablePointsText;
    private TMP_Text maximumHpText;
    private TMP_Text maximumManaText;

    private void Awake()
    {
        BindUpgradeButton(UpgradeTrack.Hp, "hp_upgrade_btn");
        BindUpgradeButton(UpgradeTrack.Flame, "up_flame");
        BindUpgradeButton(UpgradeTrack.Ice, "up_ice");
        BindUpgradeButton(UpgradeTrack.Defense, "up_defense");
        BindUpgradeButton(UpgradeTrack.Chaos, "up_chaos");

        // Indices are one-based to match object names such as super_spell_1.
        for (int index = 1; index <= PlayerProgression.DivineSpellCount; index += 1)
        {
            BindDivineSpellButton(index);
        }

        playerLevelText = FindText("lvl_txt");
        availablePointsText = FindText("points_update");
        maximumHpText = FindText("max_hp_points");
        maximumManaText = FindText("max_mp_points");

        // Refresh runs right after subscribing so the menu shows current state before any change
        // event fires.
        PlayerProgression.Changed += Refresh;
        Refresh();
    }

    private void OnDestroy()
    {
        // Without this, the static event would keep calling Refresh on a destroyed component.
        PlayerProgression.Changed -= Refresh;
    }

    private void BindUpgradeButton(UpgradeTrack track, string objectName)
    {
        Transform target = FindDescendant(objectName);
        if (target == null)
        {
            Debug.LogWarning($"Upgrade menu object '{objectName}' was not found.", this);
            return;
        }

        Button button = EnsureButton(target);
        // Added regardless of Inspector listeners; the lambda captures track, so each button buys
        // its own track.
        button.onClick.AddListener(() => PurchaseUpgrade(track));
        upgradeButtons[track] = button;
    }

    private void BindDivineSpellButton(int oneBasedIndex)
    {
        Transform slot = FindDescendant($"super_spell_{oneBasedIndex}");
        // Only a direct child named "unlock_spell" of the slot counts as the button.
        Transform target = slot != null ? FindDirectChild(slot, "unlock_spell") : null;
        if (target == null)
        {
            Debug.LogWarning($"Divine spell unlock button {oneBasedIndex} was not found.", this);
            return;
        }

        Button button = EnsureButton(target);
        // The runtime listener is skipped when the button already has Inspector listeners, such as
        // one of the UnlockDivineSpellN methods below.
        if (button.onClick.GetPersistentEventCount() == 0)
        {
            button.onClick.AddListener(() => UnlockDivineSpell(oneBasedIndex));
        }

        divineSpellButtons.Add(button);
        divineSpellSlots.Add(slot);
    }

    /// <summary>
    /// Parameterless entry points that can be chosen as persistent onClick targets, each with a
    /// fixed one-based index.
    /// </summary>
    public void UnlockDivineSpell1() => UnlockDivineSpell(1);
    public void UnlockDivineSpell2() => UnlockDivineSpell(2);
    public void UnlockDivineSpell3() => UnlockDivineSpell(3);
    public void UnlockDivineSpell4() => UnlockDivineSpell(4);

    /// <summary>
    /// On failure, re-reads level against maximum to tell a maxed track apart; every other failure
    /// is reported as a lack of points.
    /// </summary>
    private void PurchaseUpgrade(UpgradeTrack track)
    {
        if (PlayerProgression.TryUpgrade(track))
        {
            Debug.Log($"{GetTrackName(track)} улучшено до уровня {PlayerProgression.GetUpgradeLevel(track)}.", this);
        }
        else if (PlayerProgression.GetUpgradeLevel(track) >= PlayerProgression.GetMaximumLevel(track))
        {
            Debug.Log($"{GetTrackName(track)} уже имеет максимальный уровень.", this);
        }
        else
        {
            Debug.Log("Недостаточно очков прокачки.", this);
        }

        Refresh();
    }

    /// <summary>
    /// Index 1 never gets the ordering message; for a higher index it appears only when the
    /// previous spell is still locked, otherwise a lack of points is reported.
    /// </summary>
    private void UnlockDivineSpell(int oneBasedIndex)
    {
        if (PlayerProgression.TryUnlockDivineSpell(oneBasedIndex))
        {
            Debug.Log($"Божественное заклинание {oneBasedIndex} открыто.", this);
        }
        else if (oneBasedIndex > 1 && !PlayerProgression.IsDivineSpellUnlocked(oneBasedIndex - 1))
        {
            Debug.Log($"Сначала откройте божественное заклинание {oneBasedIndex - 1}.", this);
        }
        else
        {
            Debug.Log("Недостаточно очков прокачки.", this);
        }

        Refresh();
    }

    private void Refresh()
    {
        RefreshHpUpgradeIndicator();
        RefreshPlayerValues();
        RefreshElementPreviews();

        foreach (UpgradeTrack track in upgradeButtons.Keys)
        {
            int level = PlayerProgression.GetUpgradeLevel(track);
            int maximum = PlayerProgression.GetMaximumLevel(track);
            // Enabled only while below the track maximum and AvailablePoints is at least
            // UpgradeCost; a maxed track stays disabled even with points to spare.
            upgradeButtons[track].interactable = level < maximum && PlayerProgression.AvailablePoints >= PlayerProgression.UpgradeCost;
        }

        for (int index = 1; index <= divineSpellButtons.Count; index += 1)
        {
            bool unlocked = PlayerProgression.IsDivineSpellUnlocked(index);
            // Clickability comes from CanUnlockDivineSpell, separately from the unlocked flag used
            // for the lock image.
            divineSpellButtons[index - 1].interactable = PlayerProgression.CanUnlockDivineSpell(index);

            Transform slot = divineSpellSlots[index - 1];
            // Matched by name prefix anywhere under the slot, inactive objects included.
            TMP_Text costText = FindTextInChildren(slot, "need_points");
            if (costText != null)
            {
                costText.text = PlayerProgression.GetDivineSpellCost(index).ToString();
            }

            Transform lockedImage = FindDirectChild(slot, "lock_spell");
            Transform unlockedImage = FindDirectChild(slot, "unlock_spell");
            if (lockedImage != null)
            {
                // With raycastTarget off, the lock image no longer intercepts clicks meant for the
                // unlock button.
                if (lockedImage.TryGetComponent(out Graphic graphic))
                {
                    graphic.raycastTarget = false;
                }
                lockedImage.gameObject.SetActive(!unlocked);
            }

            if (unlockedImage != null)
            {
                // The unlock button stays visible in both states; interactable alone decides
                // whether it responds.
                unlockedImage.gameObject.SetActive(true);
            }
        }
    }

    private void RefreshPlayerValues()
    {
        int playerLevel = PlayerProgression.PlayerLevel;
        int hpLevel = PlayerProgression.GetUpgradeLevel(UpgradeTrack.Hp);

        if (playerLevelText != null)
        {
            playerLevelText.text = playerLevel.ToString();
        }

        if (availablePointsText != null)
        {
            availablePointsText.text = PlayerProgression.AvailablePoints.ToString();
        }

        if (maximumHpText != null)
        {
            // Max HP follows the HP upgrade level, while max mana below follows the player level.
            maximumHpText.text = ProgressionMath.MaxHpForUpgradeLevel(hpLevel, ProgressionMath.BaseHp, ProgressionMath.HpExponent).ToString();
        }

        if (maximumManaText != null)
        {
            maximumManaText.text = ProgressionMath.MaxManaForLevel(playerLevel, ProgressionMath.BaseMana, ProgressionMath.ManaExponent).ToString();
        }
    }

    private void RefreshElementPreviews()
    {
        // Arguments after the panel name are the demons, walls and barrier multipliers; Defense's
        // zeros make its first two previews 0.
        RefreshElementPreview(UpgradeTrack.Flame, "update_flame_bg", 3f, 1f, 2f);
        RefreshElementPreview(UpgradeTrack.Ice, "update_ice_bg", 2f, 3f, 1f);
        RefreshElementPreview(UpgradeTrack.Defense, "update_defense_bg", 0f, 0f, 1f);
        RefreshElementPreview(UpgradeTrack.Chaos, "update_chaos_bg", 1f, 0f, 4f);
    }

    private void RefreshElementPreview(UpgradeTrack track, string panelName, float demonsMultiplier, float wallsMultiplier, float barrierMultiplier)
    {
        // A missing panel is skipped without a warning, unlike missing buttons.
        Transform panel = FindDescendant(panelName);
        if (panel == null)
        {
            return;
        }

        int elementLevel = PlayerProgression.GetUpgradeLevel(track);
        int playerLevel = PlayerProgression.PlayerLevel;
        SetPrefixedText(panel, "demons_number", CalculateElementPreview(playerLevel, elementLevel, demonsMultiplier));
        SetPrefixedText(panel, "walls_number", CalculateElementPreview(playerLevel, elementLevel, wallsMultiplier));
        SetPrefixedText(panel, "barrier_number", CalculateElementPreview(playerLevel, elementLevel, barrierMultiplier));
    }

    /// <summary>
    /// Clamps the element level to 1..MaxElementLevel, so level 0 previews like level 1, treats a
    /// negative multiplier as 0 and rounds up. Example: if AttackForLevel returns 10, element level
    /// 3, multiplier 2 gives 10 × 1.15² × 2 = 26.45, shown as 27.
    /// </summary>
    public static int CalculateElementPreview(int playerLevel, int elementLevel, float multiplier)
    {
        int clampedElementLevel = Mathf.Clamp(elementLevel, 1, PlayerProgression.MaxElementLevel);
        return Mathf.CeilToInt(ProgressionMath.AttackForLevel(playerLevel, ProgressionMath.BaseAttack, ProgressionMath.AttackGrowthBase) * Mathf.Pow(1.15f, clampedElementLevel - 1) * Mathf.Max(0f, multiplier));
    }

    /// <summary>
    /// Writes to the first text under parent, including parent itself and inactive objects, whose
    /// name starts with prefix; later matches are left unchanged.
    /// </summary>
    private static void SetPrefixedText(Transform parent, string prefix, int value)
    {
        TMP_Text[] texts = parent.GetComponentsInChildren<TMP_Text>(true);
        for (int index = 0; index < texts.Length; index += 1)
        {
            if (texts[index].name.StartsWith(prefix))
            {
                texts[index].text = value.ToString();
                return;
            }
        }
    }

    private void RefreshHpUpgradeIndicator()
    {
        // The lookup repeats on every refresh until an Image is found, then the cached field is
        // reused.
        if (hpUpgradeIndicator == null)
        {
            Transform indicator = FindDescendant("hp_upgrade");
            if (indicator != null)
                hpUpgradeIndicator = indicator.GetComponent<Image>();
        }

        if (hpUpgradeIndicator == null)
            return;

        int hpLevel = PlayerProgression.GetUpgradeLevel(UpgradeTrack.Hp);
        int index = GetHpUpgradeIndicatorIndex(hpLevel);

        // Index 3 and any other value fall through to level10Sprite.
        hpUpgradeIndicator.sprite = index switch
        {
            0 => level1Sprite,
            1 => level2To5Sprite,
            2 => level6To9Sprite,
            _ => level10Sprite,
        };
        // Keeps differently shaped sprites from being stretched to the Image rect.
        hpUpgradeIndicator.preserveAspect = true;
    }

    /// <summary>
    /// After clamping, 1 gives 0, 2–5 give 1, 6–9 give 2 and anything higher gives 3; e.g. HP level
    /// 7 selects level6To9Sprite.
    /// </summary>
    public static int GetHpUpgradeIndicatorIndex(int level)
    {
        int clamped = ProgressionMath.ClampPlayerLevel(level);
        if (clamped == 1) return 0;
        if (clamped <= 5) return 1;
        if (clamped <= 9) return 2;
        return 3;
    }

    /// <summary>
    /// Reuses an existing Button or adds one; targetGraphic is filled from the object's own Graphic
    /// only when empty, and stays null if there is none.
    /// </summary>
    private Button EnsureButton(Transform target)
    {
        Button button = target.GetComponent<Button>();
        Graphic graphic = target.GetComponent<Graphic>();

        if (button == null)
        {
            button = target.gameObject.AddComponent<Button>();
        }

        if (button.targetGraphic == null)
        {
            button.targetGraphic = graphic;
        }

        return button;
    }

    /// <summary>
    /// Searches from the root of the whole hierarchy, inactive objects included, returning the
    /// first exact name match, so duplicate names resolve to whichever comes first.
    /// </summary>
    private Transform FindDescendant(string objectName)
    {
        Transform[] transforms = transform.root.GetComponentsInChildren<Transform>(true);
        for (int index = 0; index < transforms.Length; index += 1)
        {
            if (transforms[index].name == objectName)
            {
                return transforms[index];
            }
        }

        return null;
    }

    private TMP_Text FindText(string objectName)
    {
        Transform target = FindDescendant(objectName);
        return target != null ? target.GetComponent<TMP_Text>() : null;
    }

    /// <summary>
    /// Unlike FindDescendant, this tolerates a null parent and matches by name prefix.
    /// </summary>
    private static TMP_Text FindTextInChildren(Transform parent, string objectName)
    {
        if (parent == null)
        {
            return null;
        }

        TMP_Text[] texts = parent.GetComponentsInChildren<TMP_Text>(true);
        for (int index = 0; index < texts.Length; index += 1)
        {
            if (texts[index].name.StartsWith(objectName))
            {
                return texts[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Looks one level deep with an exact name; parent must not be null.
    /// </summary>
    private static Transform FindDirectChild(Transform parent, string objectName)
    {
        for (int index = 0; index < parent.childCount; index += 1)
        {
            if (parent.GetChild(index).name == objectName)
            {
                return parent.GetChild(index);
            }
        }

        return null;
    }

    /// <summary>
    /// Russian display names for the log messages; unlisted values fall back to the enum name.
    /// </summary>
    private static string GetTrackName(UpgradeTrack track)
    {
        switch (track)
        {
            case UpgradeTrack.Hp:
                return "HP";
            case UpgradeTrack.Flame:
                return "Пламя";
            case UpgradeTrack.Ice:
                return "Лёд";
            case UpgradeTrack.Defense:
                return "Защита";
            case UpgradeTrack.Chaos:
                return "Хаос";
            default:
                return track.ToString();
        }
    }
}
