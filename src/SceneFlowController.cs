using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Owns the flow between scenes: menu, prologue, upgrade menu, the ten battles, death and the final
/// cutscene. It survives scene loads, so buttons and cutscenes in every scene reach the same
/// instance, and it keeps the battle number so that Continue resumes the same fight.
/// </summary>
[DisallowMultipleComponent]
public sealed class SceneFlowController : MonoBehaviour
{
    private const string MainMenuScene = "MainMenu";
    private const string PrologueScene = "Prologue";
    private const string UpgradeMenuScene = "UpgradeMenu";
    private const string BattleScene = "Battle";
    private const string DeathScene = "Death";
    private const string FinalCutsceneScene = "FinalCutscene";
    private const string BattleNumberKey = "scene-flow.battle-number";

    public static SceneFlowController Instance { get; private set; }

    private Castle castle;
    private Player player;
    private bool battleRunning;
    private bool victory;
    private bool battleCountdownActive;
    private bool paused;
    private PingPongMetronomeUI pausedMetronome;
    private SpellCaster pausedSpellCaster;
    private bool metronomeWasEnabled;
    private bool spellCasterWasEnabled;

    /// <summary>
    /// Stored values outside 1 to BattleCount are clamped, and a missing key reads as battle 1.
    /// </summary>
    public int CurrentBattleNumber =>
        CastleProgressionMath.NormalizeBattleNumber(PlayerPrefs.GetInt(BattleNumberKey, 1));

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        if (Instance != null) return;
        // Created before the first scene loads, so every scene has the flow whichever scene the
        // game starts in.
        new GameObject("SceneFlowController").AddComponent<SceneFlowController>();
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += HandleSceneLoaded;
    }

    private void OnDestroy()
    {
        if (Instance != this) return;
        SceneManager.sceneLoaded -= HandleSceneLoaded;
        Instance = null;
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        victory = false;
        battleRunning = scene.name == BattleScene;
        castle = battleRunning ? FindFirstObjectByType<Castle>() : null;
        player = battleRunning ? FindFirstObjectByType<Player>() : null;

        // Nothing else sets the castle up; without this every castle is a level-1 building with
        // attack 0.
        if (castle != null)
            castle.ConfigureForBattle(CurrentBattleNumber);
    }

    private void Update()
    {
        if (!battleRunning || victory)
            return;

        // A castle that falls first is a victory, even if its last projectile kills the player
        // afterwards.
        if (castle != null && castle.IsDestroyed)
        {
            victory = true;
            PlayerProgression.AddExperience(castle.ExperienceReward);
            SetSceneObjectActive("reward_ui", true);
            return;
        }

        if (player != null && player.IsDead)
        {
            battleRunning = false;
            SceneManager.LoadScene(DeathScene);
        }
    }

    public void SetBattleCountdownActive(bool active)
    {
        battleCountdownActive = active;
    }

    public void NewGame()
    {
        PlayerProgression.StartNewGame();
        SaveBattleNumber(1);
        SceneManager.LoadScene(PrologueScene);
    }

    public void ContinueGame()
    {
        SceneManager.LoadScene(UpgradeMenuScene);
    }

    public void FinishPrologue()
    {
        SceneManager.LoadScene(BattleScene);
    }

    public void StartBattle()
    {
        SceneManager.LoadScene(BattleScene);
    }

    public void CollectReward()
    {
        AdvanceAfterVictory(UpgradeMenuScene);
    }

    public void StartNextFight()
    {
        AdvanceAfterVictory(BattleScene);
    }

    public void FinishDeath()
    {
        SceneManager.LoadScene(MainMenuScene);
    }

    public void FinishFinalCutscene()
    {
        SceneManager.LoadScene(MainMenuScene);
    }

    /// <summary>
    /// Holds the battle: time stops, and the metronome and caster are disabled because the
    /// metronome runs on the audio clock, which the time scale does not stop.
    /// </summary>
    public void OpenPause()
    {
        // The countdown already holds the battle, and a second pause would overwrite the saved
        // states.
        if (battleCountdownActive || paused)
            return;

        paused = true;
        Time.timeScale = 0f;
        SetSceneObjectActive("pause_ui", true);

        pausedMetronome = FindFirstObjectByType<PingPongMetronomeUI>();
        pausedSpellCaster = FindFirstObjectByType<SpellCaster>();
        if (pausedMetronome != null)
        {
            metronomeWasEnabled = pausedMetronome.enabled;
            pausedMetronome.enabled = false;
        }

        if (pausedSpellCaster != null)
        {
            spellCasterWasEnabled = pausedSpellCaster.enabled;
            pausedSpellCaster.enabled = false;
        }
    }

    public void Resume()
    {
        if (!paused)
            return;

        paused = false;
        Time.timeScale = 1f;
        SetSceneObjectActive("pause_ui", false);

        // The previous states are restored rather than forcing the components on.
        if (pausedMetronome != null)
            pausedMetronome.enabled = metronomeWasEnabled;
        if (pausedSpellCaster != null)
            pausedSpellCaster.enabled = spellCasterWasEnabled;
    }

    public void ReturnToMainMenu()
    {
        Resume();
        SceneManager.LoadScene(MainMenuScene);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    private void AdvanceAfterVictory(string nextScene)
    {
        // Only a won battle moves on, and only once.
        if (!victory)
            return;

        // The battle ends here rather than when the next scene loads: until then Update would take
        // the fallen castle for a new victory, and a pause would carry over.
        victory = false;
        battleRunning = false;
        Resume();
        if (CurrentBattleNumber >= CastleProgressionMath.BattleCount)
        {
            SceneManager.LoadScene(FinalCutsceneScene);
            return;
        }

        SaveBattleNumber(CurrentBattleNumber + 1);
        SceneManager.LoadScene(nextScene);
    }

    private static void SaveBattleNumber(int battleNumber)
    {
        PlayerPrefs.SetInt(BattleNumberKey, battleNumber);
        PlayerPrefs.Save();
    }

    private static void SetSceneObjectActive(string objectName, bool active)
    {
        // Searches inactive objects too, because these overlays start hidden; only the active
        // scene counts, as this controller lives outside it.
        Scene activeScene = SceneManager.GetActiveScene();
        foreach (Transform candidate in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (candidate.gameObject.scene == activeScene && candidate.name == objectName)
            {
                candidate.gameObject.SetActive(active);
                return;
            }
        }
    }
}
