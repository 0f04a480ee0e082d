/*
 * Creates one persistent music object before the first scene loads, with a 2D AudioSource and an
 * AudioListener of its own. On start and on each active-scene change it picks a clip from the
 * GameMusicLibrary asset by scene name. Play leaves a clip that is already playing untouched, so
 * music carries across scenes that share it. Scene load, unload and change events also re-check
 * whether the fallback listener is needed, and later copies destroy themselves in Awake.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Owns the global background music. It survives scene reloads so the current
/// track continues seamlessly, and it assigns the matching clip for each scene.
/// </summary>
[DefaultExecutionOrder(-900)]
[DisallowMultipleComponent]
public sealed class GameMusicController : MonoBehaviour
{
    private const string LibraryResourceName = "GameMusicLibrary";
    private static GameMusicController instance;

    private GameMusicLibrary library;
    private AudioSource musicSource;
    private AudioListener fallbackListener;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        if (instance != null) return;
        // AddComponent runs Awake at once, which sets instance and marks the object to persist.
        new GameObject("GameMusicController").AddComponent<GameMusicController>();
    }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(gameObject);

        library = Resources.Load<GameMusicLibrary>(LibraryResourceName);
        musicSource = gameObject.AddComponent<AudioSource>();
        musicSource.playOnAwake = false;
        musicSource.spatialBlend = 0f;
        // Priority 0 is the highest AudioSource priority, so music is the last voice dropped when
        // voices run short.
        musicSource.priority = 0;

        fallbackListener = gameObject.AddComponent<AudioListener>();
        // This runs before any scene is loaded, so the fallback usually starts enabled; Start and
        // the scene events re-check it.
        RefreshFallbackListener();

        SceneManager.activeSceneChanged += HandleActiveSceneChanged;
        SceneManager.sceneLoaded += HandleSceneLoaded;
        SceneManager.sceneUnloaded += HandleSceneUnloaded;
    }

    private void Start()
    {
        RefreshFallbackListener();
        PlayForScene(SceneManager.GetActiveScene().name);
    }

    private void OnDestroy()
    {
        // A destroyed duplicate never subscribed, so only the live instance unsubscribes and
        // clears the static.
        if (instance != this) return;
        SceneManager.activeSceneChanged -= HandleActiveSceneChanged;
        SceneManager.sceneLoaded -= HandleSceneLoaded;
        SceneManager.sceneUnloaded -= HandleSceneUnloaded;
        instance = null;
    }

    private void HandleActiveSceneChanged(Scene previous, Scene next)
    {
        RefreshFallbackListener();
        PlayForScene(next.name);
    }

    private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        RefreshFallbackListener();
    }

    private void HandleSceneUnloaded(Scene scene)
    {
        RefreshFallbackListener();
    }

    /// <summary>
    /// Enables the fallback listener only while no other active listener exists.
    /// </summary>
    private void RefreshFallbackListener()
    {
        if (fallbackListener == null) return;

        var listeners = FindObjectsByType<AudioListener>(
            FindObjectsInactive.Exclude,
            FindObjectsSortMode.None);

        bool hasManagedListener = false;
        for (int i = 0; i < listeners.Length; i++)
        {
            // Listeners on inactive objects are already excluded by the search; this also skips
            // the fallback itself and disabled listeners.
            if (listeners[i] == fallbackListener || !listeners[i].enabled)
                continue;

            hasManagedListener = true;
            break;
        }

        fallbackListener.enabled = !hasManagedListener;
    }

    private void PlayForScene(string sceneName)
    {
        if (library == null)
        {
            Debug.LogError($"Music library '{LibraryResourceName}' was not found in Resources.", this);
            return;
        }

        bool loop = true;
        AudioClip clip;

        switch (sceneName)
        {
            case "UpgradeMenu":
                clip = library.UpgradeMenu;
                break;
            case "Prologue":
                clip = library.Prologue;
                break;
            case "Death":
                clip = library.GameOver;
                // The game-over clip plays once and then stops.
                loop = false;
                break;
            case "Battle":
                // The battle number from the scene flow controller chooses among the three battle
                // tracks.
                clip = GetBattleClip(SceneFlowController.Instance.CurrentBattleNumber);
                break;
            default:
                clip = library.Menu;
                break;
        }

        Play(clip, loop);
    }

    private AudioClip GetBattleClip(int battleNumber)
    {
        switch (BattleTrackIndex(battleNumber))
        {
            case 1: return library.BattleOne;
            case 2: return library.BattleTwo;
            default: return library.BattleThree;
        }
    }

    private void Play(AudioClip clip, bool loop)
    {
        if (clip == null)
        {
            musicSource.Stop();
            musicSource.clip = null;
            return;
        }

        // For the same clip, the playback position is kept and only looping is updated; it
        // restarts only if it had stopped, such as a game-over clip that ended.
        if (musicSource.clip == clip)
        {
            musicSource.loop = loop;
            if (!musicSource.isPlaying)
                musicSource.Play();
            return;
        }

        musicSource.Stop();
        musicSource.clip = clip;
        musicSource.loop = loop;
        musicSource.Play();
    }

    /// <summary>
    /// Battles 1-3 use track 1, battles 4-7 use track 2, and 8-10 use track 3.
    /// </summary>
    public static int BattleTrackIndex(int battleNumber)
    {
        // Out-of-range numbers are clamped: 0 gives track 1, and anything above BattleCount is
        // treated as the last battle.
        int normalized = Mathf.Clamp(battleNumber, 1, CastleProgressionMath.BattleCount);
        if (normalized <= 3)
            return 1;
        return normalized <= 7 ? 2 : 3;
    }
}
