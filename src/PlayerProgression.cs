/*
 * Keeps the player's level, experience, per-track upgrade levels and divine spell unlocks in
 * PlayerPrefs under keys that share one prefix. Spendable points are never stored: each read takes
 * the total for the current level from ProgressionMath and subtracts what the current upgrades and
 * unlocks imply. Each mutating method writes its keys, then flushes PlayerPrefs and raises Changed
 * so listeners can refresh. ApplyTo pushes the current values into a Player.
 */
using UnityEngine;

public static class PlayerProgression
{
    public const int UpgradeCost = 1;
    public const int MaxHpLevel = 10;
    public const int MaxElementLevel = 5;
    public const int DivineSpellCount = 4;

    private const string Prefix = "player-progression.";
    private const string PlayerLevelKey = Prefix + "level";
    private const string ExperienceKey = Prefix + "experience";
    /// <summary>
    /// Indexed by one-based spell number minus one, so spell 3 costs 7. The length matches
    /// DivineSpellCount.
    /// </summary>
    private static readonly int[] DivineSpellCosts = { 2, 5, 7, 10 };

    public static event System.Action Changed;

    public static int PlayerLevel => ProgressionMath.ClampPlayerLevel(PlayerPrefs.GetInt(PlayerLevelKey, 1));
    /// <summary>
    /// With no stored value, this defaults to the threshold of the current level, so
    /// ExperienceIntoCurrentLevel starts at 0.
    /// </summary>
    public static int Experience => Mathf.Max(0, PlayerPrefs.GetInt(ExperienceKey, ProgressionMath.TotalExperienceForLevel(PlayerLevel)));
    public static int ExperienceIntoCurrentLevel => Mathf.Max(0, Experience - ProgressionMath.TotalExperienceForLevel(PlayerLevel));
    public static int ExperienceToNextLevel => ProgressionMath.ExperienceToNextLevel(PlayerLevel);
    public static int TotalPoints => ProgressionMath.TotalUpgradePointsForLevel(PlayerLevel);
    public static int SpentPoints => CalculateSpentPoints();
    /// <summary>
    /// The floor at 0 hides a deficit when spent points exceed the total, for example after the
    /// level drops.
    /// </summary>
    public static int AvailablePoints => Mathf.Max(0, TotalPoints - SpentPoints);

    public static int GetUpgradeLevel(UpgradeTrack track)
    {
        int maximum = GetMaximumLevel(track);
        // An unset track reads as level 1, and stored values outside 1 to the maximum are clamped.
        return Mathf.Clamp(PlayerPrefs.GetInt(GetUpgradeKey(track), 1), 1, maximum);
    }

    /// <summary>
    /// Every track other than Hp caps at MaxElementLevel.
    /// </summary>
    public static int GetMaximumLevel(UpgradeTrack track) => track == UpgradeTrack.Hp ? MaxHpLevel : MaxElementLevel;

    public static bool TryUpgrade(UpgradeTrack track)
    {
        int level = GetUpgradeLevel(track);
        if (level >= GetMaximumLevel(track) || AvailablePoints < UpgradeCost)
            return false;

        // No balance is deducted here, because raising the level raises SpentPoints by one.
        PlayerPrefs.SetInt(GetUpgradeKey(track), level + 1);
        SaveAndNotify();
        return true;
    }

    public static int GetDivineSpellCost(int oneBasedIndex)
    {
        // Out-of-range input is clamped, so 0 returns spell 1's cost (2) and 9 returns spell 4's
        // cost (10).
        int index = Mathf.Clamp(oneBasedIndex, 1, DivineSpellCount) - 1;
        return DivineSpellCosts[index];
    }

    public static bool IsDivineSpellUnlocked(int oneBasedIndex)
    {
        if (oneBasedIndex < 1 || oneBasedIndex > DivineSpellCount)
            return false;
        return PlayerPrefs.GetInt(GetDivineSpellKey(oneBasedIndex), 0) == 1;
    }

    public static bool CanUnlockDivineSpell(int oneBasedIndex)
    {
        if (oneBasedIndex < 1 || oneBasedIndex > DivineSpellCount)
            return false;
        if (IsDivineSpellUnlocked(oneBasedIndex))
            return false;
        // Spells unlock in order, so spell 3 needs spell 2 first.
        if (oneBasedIndex > 1 && !IsDivineSpellUnlocked(oneBasedIndex - 1))
            return false;

        return AvailablePoints >= GetDivineSpellCost(oneBasedIndex);
    }

    public static bool TryUnlockDivineSpell(int oneBasedIndex)
    {
        if (!CanUnlockDivineSpell(oneBasedIndex))
            return false;

        PlayerPrefs.SetInt(GetDivineSpellKey(oneBasedIndex), 1);
        SaveAndNotify();
        return true;
    }

    public static bool AdvancePlayerLevel(int amount = 1)
    {
        // A negative amount counts as 0. The call returns false when clamping leaves the level
        // unchanged, for example at the cap.
        int nextLevel = ProgressionMath.ClampPlayerLevel(PlayerLevel + Mathf.Max(0, amount));
        if (nextLevel == PlayerLevel)
            return false;

        PlayerPrefs.SetInt(PlayerLevelKey, nextLevel);
        // Experience is lifted to at least the new level's threshold, so the two stay consistent,
        // and a higher existing total is kept.
        PlayerPrefs.SetInt(ExperienceKey, Mathf.Max(Experience, ProgressionMath.TotalExperienceForLevel(nextLevel)));
        SaveAndNotify();
        return true;
    }

    public static bool AddExperience(int amount)
    {
        int safeAmount = Mathf.Max(0, amount);
        if (safeAmount == 0)
            return false;

        int totalExperience = Experience + safeAmount;
        PlayerPrefs.SetInt(ExperienceKey, totalExperience);
        // The level is recomputed from the new total rather than incremented, so one award can
        // cross several thresholds.
        PlayerPrefs.SetInt(PlayerLevelKey, ProgressionMath.PlayerLevelForExperience(totalExperience));
        SaveAndNotify();
        return true;
    }

    public static void ResetBuild()
    {
        // Refunds every point, since spent points are derived from these keys. Level and
        // experience are untouched.
        ResetBuildValues();
        SaveAndNotify();
    }

    public static void StartNewGame()
    {
        PlayerPrefs.SetInt(PlayerLevelKey, 1);
        PlayerPrefs.SetInt(ExperienceKey, 0);
        ResetBuildValues();
        SaveAndNotify();
    }

    public static void DeleteSavedProgression()
    {
        // Keys are deleted rather than zeroed, so reads fall back to their defaults.
        PlayerPrefs.DeleteKey(PlayerLevelKey);
        PlayerPrefs.DeleteKey(ExperienceKey);
        foreach (UpgradeTrack track in System.Enum.GetValues(typeof(UpgradeTrack)))
            PlayerPrefs.DeleteKey(GetUpgradeKey(track));
        for (int i = 1; i <= DivineSpellCount; i++)
            PlayerPrefs.DeleteKey(GetDivineSpellKey(i));
        PlayerPrefs.Save();
        Changed?.Invoke();
    }

    private static void ResetBuildValues()
    {
        foreach (UpgradeTrack track in System.Enum.GetValues(typeof(UpgradeTrack)))
            PlayerPrefs.SetInt(GetUpgradeKey(track), 1);

        // Deleted spell keys read as locked.
        for (int i = 1; i <= DivineSpellCount; i++)
            PlayerPrefs.DeleteKey(GetDivineSpellKey(i));
    }

    public static void ApplyTo(Player player)
    {
        if (player == null)
            return;

        player.ApplyProgression(
            PlayerLevel,
            GetUpgradeLevel(UpgradeTrack.Hp),
            GetUpgradeLevel(UpgradeTrack.Flame),
            GetUpgradeLevel(UpgradeTrack.Ice),
            GetUpgradeLevel(UpgradeTrack.Defense),
            GetUpgradeLevel(UpgradeTrack.Chaos));
    }

    private static int CalculateSpentPoints()
    {
        int spent = 0;
        foreach (UpgradeTrack track in System.Enum.GetValues(typeof(UpgradeTrack)))
            spent += GetUpgradeLevel(track) - 1;

        for (int i = 1; i <= DivineSpellCount; i++)
        {
            if (IsDivineSpellUnlocked(i))
                spent += GetDivineSpellCost(i);
        }

        return spent;
    }

    private static string GetUpgradeKey(UpgradeTrack track) => Prefix + "upgrade." + track.ToString().ToLowerInvariant();
    private static string GetDivineSpellKey(int oneBasedIndex) => Prefix + "divine-spell." + oneBasedIndex;

    private static void SaveAndNotify()
    {
        PlayerPrefs.Save();
        Changed?.Invoke();
    }
}
