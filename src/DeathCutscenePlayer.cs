/*
 * Plays a sprite flipbook on a UI Image, then calls SceneFlowController.Instance.FinishDeath. Play
 * starts PlayRoutine, which steps through the frames in real time, holds the last one and ends in
 * Complete. The completed flag stops Complete from firing twice in one playback, and Play clears
 * it for a replay. In play mode, enabling the component plays it when playOnEnable is set;
 * disabling stops the coroutine without completing.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Image))]
public sealed class DeathCutscenePlayer : MonoBehaviour
{
    [SerializeField, Min(1f)] float framesPerSecond = 10f;
    [SerializeField, Min(0f)] float holdLastFrameSeconds = 0.25f;
    [SerializeField] bool playOnEnable = true;
    [SerializeField] Image targetImage;
    [SerializeField] Sprite[] frames;

    Coroutine playback;
    bool completed;

    public int FrameCount => frames?.Length ?? 0;
    /// <summary>
    /// For example, 20 frames at 10 fps with the default hold last 2.25 seconds.
    /// </summary>
    public float Duration => FrameCount / Mathf.Max(1f, framesPerSecond) + holdLastFrameSeconds;

    void Awake()
    {
        ResolveTargetImage();
    }

    void OnEnable()
    {
        if (Application.isPlaying && playOnEnable)
            Play();
    }

    void OnDisable()
    {
        if (playback != null)
            StopCoroutine(playback);
        playback = null;
    }

    public void Play()
    {
        // An inactive or disabled component cannot start a coroutine, so Play does nothing then.
        if (!isActiveAndEnabled)
            return;

        if (playback != null)
            StopCoroutine(playback);

        completed = false;
        playback = StartCoroutine(PlayRoutine());
    }

    public void Complete()
    {
        if (completed)
            return;

        completed = true;
        // Stopped here too, so a playback completed from outside cannot run on and end a replay.
        if (playback != null)
            StopCoroutine(playback);
        playback = null;
        SceneFlowController.Instance.FinishDeath();
    }

    System.Collections.IEnumerator PlayRoutine()
    {
        ResolveTargetImage();

        if (targetImage != null && frames != null && frames.Length > 0)
        {
            float frameDuration = 1f / Mathf.Max(1f, framesPerSecond);
            for (int i = 0; i < frames.Length; i++)
            {
                // A null frame keeps the previous sprite but still takes its full frame time.
                if (frames[i] != null)
                    targetImage.sprite = frames[i];

                // Real-time waits keep the cutscene running even when Time.timeScale is zero.
                yield return new WaitForSecondsRealtime(frameDuration);
            }
        }

        // With no image or no frames, the routine still waits out the hold and then completes.
        if (holdLastFrameSeconds > 0f)
            yield return new WaitForSecondsRealtime(holdLastFrameSeconds);

        Complete();
    }

    void ResolveTargetImage()
    {
        if (targetImage == null)
            targetImage = GetComponent<Image>();
    }

    void OnValidate()
    {
        framesPerSecond = Mathf.Max(1f, framesPerSecond);
        holdLastFrameSeconds = Mathf.Max(0f, holdLastFrameSeconds);
        ResolveTargetImage();
    }
}
