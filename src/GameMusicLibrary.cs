using UnityEngine;

/// <summary>
/// Scene-to-music mapping resolved at runtime from Resources/GameMusicLibrary.
/// Assign the imported music clips in the asset inspector.
/// </summary>
[CreateAssetMenu(fileName = "GameMusicLibrary", menuName = "Audio/Game Music Library")]
public sealed class GameMusicLibrary : ScriptableObject
{
    [SerializeField] private AudioClip menu;
    [SerializeField] private AudioClip upgradeMenu;
    [SerializeField] private AudioClip prologue;
    [SerializeField] private AudioClip gameOver;

    [SerializeField] private AudioClip battleOne;
    [SerializeField] private AudioClip battleTwo;
    [SerializeField] private AudioClip battleThree;

    public AudioClip Menu => menu;
    public AudioClip UpgradeMenu => upgradeMenu;
    public AudioClip Prologue => prologue;
    public AudioClip GameOver => gameOver;
    public AudioClip BattleOne => battleOne;
    public AudioClip BattleTwo => battleTwo;
    public AudioClip BattleThree => battleThree;
}
