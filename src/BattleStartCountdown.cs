/*
 * Runs a 3-2-1 countdown on the scene's start_ui overlay while holding battle systems paused.
 * Start finds the overlay and its TMP text, then snaps the player and castle bars. It tells
 * SceneFlowController the countdown is active and disables the metronome UI and spell caster,
 * recording whether each was enabled. Each number flips in and out through a DOTween sequence,
 * then the overlay fades out and the recorded states come back. The running flag lets OnDestroy
 * undo the suspension if the object is destroyed mid-countdown.
 */
using DG.Tweening;
using System.Collections;
using TMPro;
using UnityEngine;

public sealed class BattleStartCountdown : MonoBehaviour
{
    /// <summary>
    /// One second per number; the hold between flips is this minus two flips, 1 - 2 × 0.2 = 0.6 s.
    /// </summary>
    private const float StepDuration = 1f;
    private const float FlipDuration = 0.2f;
    private const float FadeDuration = 1f;

    private PingPongMetronomeUI metronome;
    private SpellCaster spellCaster;
    /// <summary>
    /// Saved before disabling, so resuming restores the earlier state rather than forcing the
    /// component on.
    /// </summary>
    private bool metronomeWasEnabled;
    private bool spellCasterWasEnabled;
    /// <summary>
    /// Set before systems are suspended and cleared after they resume; OnDestroy uses it to decide
    /// whether cleanup is owed.
    /// </summary>
    private bool running;

    /// <summary>
    /// Unity runs Start as a coroutine here, so the countdown spans frames; a missing overlay or
    /// text ends it before anything is suspended.
    /// </summary>
    private IEnumerator Start()
    {
        GameObject startUi = FindSceneObject("start_ui");
        if (startUi == null)
        {
            Debug.LogWarning("Battle countdown: object 'start_ui' was not found.");
            yield break;
        }

        TMP_Text countdownText = startUi.GetComponentInChildren<TMP_Text>(true);
        if (countdownText == null)
        {
            Debug.LogWarning("Battle countdown: TMP text inside 'start_ui' was not found.");
            yield break;
        }

        running = true;

        startUi.SetActive(true);
        // Bars jump to their current values before the overlay plays, so no fill animation is left
        // running behind it.
        SnapBattleBars();
        SceneFlowController.Instance.SetBattleCountdownActive(true);
        SuspendBattleSystems();

        CanvasGroup overlay = GetOrAddCanvasGroup(startUi);
        CanvasGroup textGroup = GetOrAddCanvasGroup(countdownText.gameObject);
        RectTransform textTransform = countdownText.rectTransform;
        overlay.alpha = 1f;

        for (int number = 3; number >= 1; number--)
        {
            yield return AnimateNumber(number, textTransform, textGroup);
        }

        countdownText.text = string.Empty;
        // SetUpdate(true) runs the fade on unscaled time, so it finishes even when Time.timeScale
        // is zero.
        Tween finalFade = Fade(overlay, 0f, FadeDuration).SetEase(Ease.InOutSine).SetUpdate(true);
        yield return finalFade.WaitForCompletion();

        startUi.SetActive(false);
        ResumeBattleSystems();
        SceneFlowController.Instance.SetBattleCountdownActive(false);
        running = false;
    }

    private static IEnumerator AnimateNumber(
        int number,
        RectTransform textTransform,
        CanvasGroup textGroup)
    {
        textTransform.DOKill();
        textGroup.DOKill();

        // Starts edge-on at 90° about X and transparent, then flips to 0° while fading in, holds,
        // and flips on to -90° while fading out.
        textTransform.localEulerAngles = new Vector3(90f, 0f, 0f);
        textTransform.localScale = Vector3.one;
        textGroup.alpha = 0f;
        textTransform.GetComponent<TMP_Text>().text = number.ToString();

        // Timeline: 0–0.2 s rotate and fade in together (Join), 0.2–0.8 s hold, 0.8–1.0 s rotate
        // and fade out, totalling StepDuration.
        Sequence step = DOTween.Sequence().SetUpdate(true);
        step.Append(textTransform.DOLocalRotate(Vector3.zero, FlipDuration).SetEase(Ease.OutBack));
        step.Join(Fade(textGroup, 1f, FlipDuration));
        step.AppendInterval(StepDuration - FlipDuration * 2f);
        step.Append(textTransform.DOLocalRotate(new Vector3(-90f, 0f, 0f), FlipDuration).SetEase(Ease.InBack));
        step.Join(Fade(textGroup, 0f, FlipDuration));

        yield return step.WaitForCompletion();
    }

    private void SuspendBattleSystems()
    {
        // Looked up at suspension time; either one may be absent and is then skipped here and on
        // resume.
        metronome = FindFirstObjectByType<PingPongMetronomeUI>();
        spellCaster = FindFirstObjectByType<SpellCaster>();

        if (metronome != null)
        {
            metronomeWasEnabled = metronome.enabled;
            metronome.enabled = false;
        }

        if (spellCaster != null)
        {
            spellCasterWasEnabled = spellCaster.enabled;
            spellCaster.enabled = false;
        }
    }

    private static void SnapBattleBars()
    {
        Player player = FindFirstObjectByType<Player>();
        Castle castle = FindFirstObjectByType<Castle>();

        if (player != null)
        {
            player.SnapBarsToCurrentValues();
        }

        if (castle != null)
        {
            castle.SnapBarsToCurrentValues();
        }
    }

    private void ResumeBattleSystems()
    {
        if (metronome != null)
        {
            metronome.enabled = metronomeWasEnabled;
        }

        if (spellCaster != null)
        {
            spellCaster.enabled = spellCasterWasEnabled;
        }
    }

    private void OnDestroy()
    {
        // Nothing was suspended if Start returned early, and nothing is owed if it already
        // finished.
        if (!running)
        {
            return;
        }

        ResumeBattleSystems();
        // Cleared here too, or a countdown cut short would leave the flow refusing every pause.
        // The flow may already be gone when the game quits.
        if (SceneFlowController.Instance != null)
        {
            SceneFlowController.Instance.SetBattleCountdownActive(false);
        }
    }

    private static CanvasGroup GetOrAddCanvasGroup(GameObject target)
    {
        CanvasGroup group = target.GetComponent<CanvasGroup>();
        return group != null ? group : target.AddComponent<CanvasGroup>();
    }

    private static Tween Fade(CanvasGroup group, float endValue, float duration)
    {
        return DOTween.To(() => group.alpha, value => group.alpha = value, endValue, duration);
    }

    private GameObject FindSceneObject(string objectName)
    {
        // Includes inactive objects so a disabled start_ui is still found, and matches only this
        // object's scene so a same-named object in another loaded scene is ignored.
        Transform[] transforms = FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (Transform transform in transforms)
        {
            if (transform.gameObject.scene == gameObject.scene && transform.name == objectName)
            {
                return transform.gameObject;
            }
        }

        return null;
    }
}
