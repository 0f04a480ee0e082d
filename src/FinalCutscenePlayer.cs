/*
 * Runs the ending sequence: each dialogue sprite is shown with its caption revealed character by
 * character, and a click or key press first finishes the current caption, then moves to the next
 * frame. After the last frame it hides the dialogue image, shows the storyWithoutText object and
 * steps a coroutine through the animation sprites on unscaled time. It then holds the last sprite
 * and hands off to the scene flow controller. Update drives both the typewriter and input, and the
 * animationStarted and completed flags stop input and keep the animation from starting twice.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plays the closing story. Dialogue frames are shown in sequence with typed
/// captions; the last frame is followed by a non-looping frame animation.
/// </summary>
[DisallowMultipleComponent]
public sealed class FinalCutscenePlayer : MonoBehaviour
{
    [Header("Dialogue frames")]
    [SerializeField] private Image dialogueImage;
    [SerializeField] private TMP_Text storyText;
    [SerializeField] private Sprite[] dialogueFrames;
    [SerializeField] private string[] captions;
    [SerializeField, Min(1f)] private float charactersPerSecond = 45f;

    [Header("Final animation")]
    [SerializeField] private GameObject storyWithoutText;
    [SerializeField] private Image animationImage;
    [SerializeField] private Sprite[] animationFrames;
    [SerializeField, Min(0.01f)] private float frameDurationSeconds = 0.1f;
    [SerializeField, Min(0f)] private float holdLastFrameSeconds = 5f;

    [Header("Input")]
    [SerializeField, Min(0f)] private float inputDelaySeconds = 0.15f;

    private Coroutine playback;
    /// <summary>
    /// Child image created in Awake under dialogueImage; dialogue sprites are written here rather
    /// than onto dialogueImage itself.
    /// </summary>
    private Image dialogueFrameImage;
    private int currentDialogueFrame;
    private bool animationStarted;
    private bool completed;
    private bool textAnimationComplete;
    private int visibleCharacters;
    private int totalCharacters;
    /// <summary>
    /// Fractional count of revealed characters; only its floor is shown, so slow rates still
    /// advance across several frames.
    /// </summary>
    private float characterProgress;
    /// <summary>
    /// Unscaled time before which input is ignored, so a press in the first moments after the scene
    /// starts doesn't skip the first caption.
    /// </summary>
    private float acceptInputAfter;

    public int CurrentDialogueFrame => currentDialogueFrame;
    /// <summary>
    /// Counts only frames that have both a sprite and a caption: 5 sprites and 4 captions give 4
    /// frames, and a null array counts as 0.
    /// </summary>
    public int DialogueFrameCount => Mathf.Min(dialogueFrames?.Length ?? 0, captions?.Length ?? 0);
    public int AnimationFrameCount => animationFrames?.Length ?? 0;

    private void Awake()
    {
        if (storyWithoutText != null)
            storyWithoutText.SetActive(false);

        CreateDialogueFrameImage();
        // With no frames this starts the final animation straight away, from inside Awake.
        ShowDialogueFrame(0);
        acceptInputAfter = Time.unscaledTime + inputDelaySeconds;
    }

    private void Update()
    {
        // The typewriter advances every frame, even while input is still delayed or the animation
        // is running.
        UpdateTypewriter();

        if (animationStarted || completed || Time.unscaledTime < acceptInputAfter)
            return;

        var mouse = UnityEngine.InputSystem.Mouse.current;
        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        bool clicked = mouse != null && mouse.leftButton.wasPressedThisFrame;
        bool pressedKey = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        if (clicked || pressedKey)
            AdvanceDialogue();
    }

    private void OnDisable()
    {
        if (playback != null)
            StopCoroutine(playback);
        playback = null;
    }

    private void AdvanceDialogue()
    {
        // The first press on a caption that is still typing only reveals the rest of it; the next
        // press advances.
        if (!textAnimationComplete)
        {
            CompleteTextAnimation();
            return;
        }

        int nextFrame = currentDialogueFrame + 1;
        if (nextFrame < DialogueFrameCount)
        {
            ShowDialogueFrame(nextFrame);
            return;
        }

        StartFinalAnimation();
    }

    private void ShowDialogueFrame(int index)
    {
        if (DialogueFrameCount == 0)
        {
            StartFinalAnimation();
            return;
        }

        // An out-of-range index is pinned to the first or last frame instead of reading past the
        // arrays.
        currentDialogueFrame = Mathf.Clamp(index, 0, DialogueFrameCount - 1);
        if (dialogueFrameImage != null)
            dialogueFrameImage.sprite = dialogueFrames[currentDialogueFrame];
        StartTextAnimation(captions[currentDialogueFrame]);
    }

    private void StartTextAnimation(string value)
    {
        if (storyText == null)
        {
            textAnimationComplete = true;
            return;
        }

        storyText.text = value ?? string.Empty;
        storyText.maxVisibleCharacters = 0;
        // ForceMeshUpdate makes textInfo reflect the new text now, so characterCount counts the
        // parsed characters before the first reveal.
        storyText.ForceMeshUpdate();
        totalCharacters = storyText.textInfo.characterCount;
        visibleCharacters = 0;
        characterProgress = 0f;
        // An empty caption is complete at once, so the next press advances immediately.
        textAnimationComplete = totalCharacters == 0;
    }

    private void UpdateTypewriter()
    {
        if (textAnimationComplete || storyText == null)
            return;

        // At 45 characters per second and 60 fps, progress grows by 0.75 per frame, so the first
        // character appears on the second frame.
        characterProgress += charactersPerSecond * Time.unscaledDeltaTime;
        int nextVisibleCharacters = Mathf.Min(
            totalCharacters,
            Mathf.FloorToInt(characterProgress));
        // Skips rewriting maxVisibleCharacters on frames where the floored count hasn't moved.
        if (nextVisibleCharacters == visibleCharacters)
            return;

        visibleCharacters = nextVisibleCharacters;
        storyText.maxVisibleCharacters = visibleCharacters;
        if (visibleCharacters >= totalCharacters)
            textAnimationComplete = true;
    }

    private void CompleteTextAnimation()
    {
        visibleCharacters = totalCharacters;
        // Progress is synced too, so later typewriter updates cannot shrink the visible text.
        characterProgress = totalCharacters;
        textAnimationComplete = true;

        if (storyText != null)
            storyText.maxVisibleCharacters = totalCharacters;
    }

    private void CreateDialogueFrameImage()
    {
        if (dialogueImage == null)
            return;

        var frameObject = new GameObject(
            "FinalDialogueFrame",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image));
        var rect = frameObject.GetComponent<RectTransform>();
        rect.SetParent(dialogueImage.transform, false);
        // Sibling index 0 draws the frame behind the other children of dialogueImage; full anchors
        // with zero offsets stretch it over the parent's rect.
        rect.SetSiblingIndex(0);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        dialogueFrameImage = frameObject.GetComponent<Image>();
        // The frame does not block clicks.
        dialogueFrameImage.raycastTarget = false;
    }

    private void StartFinalAnimation()
    {
        // Reached both from the last frame and from an empty dialogue list, so this guard keeps a
        // second coroutine from starting.
        if (animationStarted || completed) return;
        animationStarted = true;

        if (dialogueImage != null)
            dialogueImage.gameObject.SetActive(false);
        if (storyWithoutText != null)
            storyWithoutText.SetActive(true);

        playback = StartCoroutine(PlayFinalAnimation());
    }

    private IEnumerator PlayFinalAnimation()
    {
        if (animationImage != null && AnimationFrameCount > 0)
        {
            for (int i = 0; i < AnimationFrameCount; i++)
            {
                // A null sprite keeps the previous sprite on screen for that frame's duration.
                if (animationFrames[i] != null)
                    animationImage.sprite = animationFrames[i];
                // No wait follows the last sprite: 10 frames at 0.1 s take 0.9 s before the hold
                // begins.
                if (i < AnimationFrameCount - 1)
                    yield return new WaitForSecondsRealtime(frameDurationSeconds);
            }
        }

        if (holdLastFrameSeconds > 0f)
            yield return new WaitForSecondsRealtime(holdLastFrameSeconds);

        Complete();
    }

    private void Complete()
    {
        if (completed) return;
        // completed is set first, so a second call does nothing and the scene flow controller is
        // told only once.
        completed = true;
        playback = null;
        SceneFlowController.Instance.FinishFinalCutscene();
    }

    private void OnValidate()
    {
        // Editor-time clamps matching the Min attributes, so values entered in the inspector stay
        // in range.
        charactersPerSecond = Mathf.Max(1f, charactersPerSecond);
        frameDurationSeconds = Mathf.Max(0.01f, frameDurationSeconds);
        holdLastFrameSeconds = Mathf.Max(0f, holdLastFrameSeconds);
        inputDelaySeconds = Mathf.Max(0f, inputDelaySeconds);
    }
}
