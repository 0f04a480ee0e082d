/*
 * Shows player and castle stats as text, finding the Player, the Castle and the text objects in
 * the scene when they aren't assigned. Each text is rewritten only when the value it tracks
 * differs from the last one shown, so on most frames Update only compares values. Awake forces a
 * full first write.
 */
using TMPro;
using UnityEngine;

public class GameUI : MonoBehaviour
{
    [SerializeField] private Player player;
    [SerializeField] private Castle castle;

    [SerializeField] private TMP_Text playerHpText;
    [SerializeField] private TMP_Text playerManaText;
    [SerializeField] private TMP_Text playerLevelText;
    [SerializeField] private TMP_Text castleWallsText;
    [SerializeField] private TMP_Text castleBarrierText;
    [SerializeField] private TMP_Text castleDemonsText;
    [SerializeField] private TMP_Text castleLevelText;

    /// <summary>
    /// int.MinValue means nothing has been shown yet, so the first comparison always differs.
    /// </summary>
    private int shownPlayerHp = int.MinValue;
    private int shownPlayerMana = int.MinValue;
    private int shownPlayerLevel = int.MinValue;
    private int shownCastleWalls = int.MinValue;
    private int shownCastleBarrier = int.MinValue;
    private int shownCastleDemons = int.MinValue;
    private int shownCastleLevel = int.MinValue;

    private void Awake()
    {
        // Falls back to the first Player found in the loaded scenes; with none found, the player
        // texts are left as they are.
        if (player == null)
            player = FindFirstObjectByType<Player>();
        if (castle == null)
            castle = FindFirstObjectByType<Castle>();

        ResolveTextReferences();
        Refresh(true);
    }

    private void Update()
    {
        Refresh(false);
    }

    private void Refresh(bool force)
    {
        if (player != null)
        {
            // Only Hp is compared, so MaxHp is read again when Hp changes or on a forced refresh.
            if (playerHpText != null && (force || shownPlayerHp != player.Hp))
            {
                shownPlayerHp = player.Hp;
                playerHpText.text = $"{player.Hp}/{player.MaxHp}";
            }
            if (playerManaText != null && (force || shownPlayerMana != player.Mana))
            {
                shownPlayerMana = player.Mana;
                playerManaText.text = $"{player.Mana}/{player.MaxMana}";
            }
            if (playerLevelText != null && (force || shownPlayerLevel != player.Level))
            {
                shownPlayerLevel = player.Level;
                playerLevelText.text = player.Level.ToString();
            }
        }

        // A missing castle skips only the castle texts, because the player texts were already
        // handled.
        if (castle == null)
            return;

        if (castleWallsText != null && (force || shownCastleWalls != castle.WallsHp))
        {
            shownCastleWalls = castle.WallsHp;
            castleWallsText.text = $"{castle.WallsHp}/{castle.MaxWallsHp}";
        }
        if (castleBarrierText != null && (force || shownCastleBarrier != castle.BarrierHp))
        {
            shownCastleBarrier = castle.BarrierHp;
            castleBarrierText.text = $"{castle.BarrierHp}/{castle.MaxBarrierHp}";
        }
        if (castleDemonsText != null && (force || shownCastleDemons != castle.DemonsCount))
        {
            shownCastleDemons = castle.DemonsCount;
            castleDemonsText.text = $"{castle.DemonsCount}/{castle.MaxDemonsCount}";
        }
        if (castleLevelText != null && (force || shownCastleLevel != castle.Level))
        {
            shownCastleLevel = castle.Level;
            castleLevelText.text = castle.Level.ToString();
        }
    }

    private void ResolveTextReferences()
    {
        // Assigned references win, and names are looked up only for empty fields.
        if (playerHpText == null)
            playerHpText = FindText("txt_player_hp");
        if (playerManaText == null)
            playerManaText = FindText("txt_player_mp");
        if (playerLevelText == null)
            playerLevelText = FindText("lvl_txt_player");
        if (castleWallsText == null)
            castleWallsText = FindText("txt_castle_hp_walls");
        if (castleBarrierText == null)
            castleBarrierText = FindText("txt_castle_hp_barrier");
        if (castleDemonsText == null)
            castleDemonsText = FindText("txt_castle_hp_demons");
        if (castleLevelText == null)
            castleLevelText = FindText("lvl_txt_castle");
    }

    private static TMP_Text FindText(string objectName)
    {
        // Includes inactive objects, so a hidden text is still found; each call scans every
        // TMP_Text, and with no sort order the match among duplicate names isn't fixed.
        TMP_Text[] texts = FindObjectsByType<TMP_Text>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i].name == objectName)
                return texts[i];
        }
        return null;
    }
}
