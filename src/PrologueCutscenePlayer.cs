/*
 * Plays a prologue as a sequence of image frames, each paired with a caption that types out one
 * character at a time. Awake hides unrelated menu objects, creates a centered frame image next to
 * the story text and shows the first frame. Each Update advances the typewriter and then, after a
 * short start-up delay, reads a mouse click or any key. The first press completes the caption
 * being typed, the next press moves to the following frame, and a press on the last frame hands
 * control to SceneFlowController.FinishPrologue.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class PrologueCutscenePlayer : MonoBehaviour
{
    [SerializeField] private TMP_Text storyText;
    [SerializeField] private TMP_Text buttonLabel;
    [SerializeField] private Button continueButton;
    [SerializeField] private Sprite[] frames;
    [SerializeField] private string[] captions;
    [SerializeField] private Vector2 imageSize = new Vector2(1520f, 855f);
    [SerializeField, Min(1f)] private float charactersPerSecond = 45f;
    [SerializeField, Min(0f)] private float inputDelaySeconds = 0.15f;

    private Image frameImage;
    private int currentFrame;
    private bool completed;
    private bool textAnimationComplete;
    private int visibleCharacters;
    private int totalCharacters;
    private float characterProgress;
    private float acceptInputAfter;

    public int CurrentFrame => currentFrame;
    /// <summary>
    /// Only as many frames as both arrays can fill are played: five sprites with three captions
    /// gives three frames.
    /// </summary>
    public int FrameCount => Mathf.Min(frames?.Length ?? 0, captions?.Length ?? 0);

    private void Awake()
    {
        // Presentation setup and image creation run before ShowFrame so the first sprite lands on
        // an existing image.
        ConfigurePresentation();
        CreateFrameImage();
        ShowFrame(0);
        // Unscaled time keeps the delay working even when Time.timeScale is zero.
        acceptInputAfter = Time.unscaledTime + inputDelaySeconds;
    }

    private void Update()
    {
        // Typing runs before the input check so captions keep appearing during the start-up delay.
        UpdateTypewriter();

        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        if (Time.unscaledTime < acceptInputAfter)
            return;

        bool mousePressed = mouse != null && mouse.leftButton.wasPressedThisFrame;
        bool keyboardPressed = keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        if (mousePressed || keyboardPressed)
            HandleAdvanceInput();
    }

    private void HandleAdvanceInput()
    {
        // Once finished, further presses are ignored so FinishPrologue is not called a second
        // time.
        if (completed)
            return;

        if (!textAnimationComplete)
        {
            CompleteTextAnimation();
            return;
        }

        int nextFrame = currentFrame + 1;
        if (nextFrame < FrameCount)
        {
            ShowFrame(nextFrame);
            return;
        }

        completed = true;
        SceneFlowController.Instance.FinishPrologue();
    }

    private void ShowFrame(int index)
    {
        // With no playable frames the prologue ends at once, straight from Awake.
        if (FrameCount == 0)
        {
            completed = true;
            SceneFlowController.Instance.FinishPrologue();
            return;
        }

        currentFrame = Mathf.Clamp(index, 0, FrameCount - 1);
        if (frameImage != null)
            frameImage.sprite = frames[currentFrame];

        StartTextAnimation(captions[currentFrame]);
    }

    private void StartTextAnimation(string value)
    {
        if (storyText == null)
            return;

        storyText.text = value ?? string.Empty;
        storyText.maxVisibleCharacters = 0;
        // Rebuilding the mesh now makes textInfo.characterCount match the new text rather than the
        // previous caption.
        storyText.ForceMeshUpdate();

        totalCharacters = storyText.textInfo.characterCount;
        visibleCharacters = 0;
        characterProgress = 0f;
        // An empty caption counts as fully typed, so a single press moves on.
        textAnimationComplete = totalCharacters == 0;
    }

    private void UpdateTypewriter()
    {
        if (textAnimationComplete || storyText == null)
            return;

        // Fractional progress carries over between frames: at 45 characters per second and 0.016 s
        // frames, the total reaches 0.72 and then 1.44, so the first character appears on the
        // second frame.
        characterProgress += charactersPerSecond * Time.unscaledDeltaTime;
        int target = Mathf.Min(totalCharacters, Mathf.FloorToInt(characterProgress));
        if (target == visibleCharacters)
            return;

        visibleCharacters = target;
        storyText.maxVisibleCharacters = visibleCharacters;
        if (visibleCharacters >= totalCharacters)
            textAnimationComplete = true;
    }

    private void CompleteTextAnimation()
    {
        visibleCharacters = totalCharacters;
        characterProgress = totalCharacters;
        textAnimationComplete = true;

        if (storyText != null)
            storyText.maxVisibleCharacters = totalCharacters;
    }

    private void CreateFrameImage()
    {
        if (storyText == null)
            return;

        GameObject imageObject = new GameObject("CutsceneFrame",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));

        RectTransform rect = imageObject.GetComponent<RectTransform>();
        rect.SetParent(storyText.transform.parent, false);
        // Taking the text's sibling index pushes the text one slot later, so the image is drawn
        // beneath it.
        rect.SetSiblingIndex(storyText.transform.GetSiblingIndex());
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = imageSize;

        frameImage = imageObject.GetComponent<Image>();
        frameImage.preserveAspect = true;
        // Not a raycast target, so the image does not block clicks behind it.
        frameImage.raycastTarget = false;
        // Ignoring layout stops a layout group on the parent from moving or resizing the image.
        imageObject.GetComponent<LayoutElement>().ignoreLayout = true;
    }

    private void ConfigurePresentation()
    {
        SetNamedObjectActive("Title", false);
        SetNamedObjectActive("PauseButton", false);
        SetNamedObjectActive("ContinueButton", false);

        Transform background = FindDescendant("Background");
        if (background != null && background.TryGetComponent<Image>(out Image backgroundImage))
            backgroundImage.color = Color.black;

        if (storyText != null)
        {
            storyText.color = Color.white;
            storyText.alignment = TextAlignmentOptions.Center;
        }
    }

    private void SetNamedObjectActive(string objectName, bool value)
    {
        Transform target = FindDescendant(objectName);
        if (target != null)
            target.gameObject.SetActive(value);
    }

    private Transform FindDescendant(string objectName)
    {
        // Searches the whole hierarchy from the root, inactive objects included, and returns the
        // first name match or null.
        Transform[] candidates = transform.root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < candidates.Length; i++)
        {
            if (candidates[i].name == objectName)
                return candidates[i];
        }
        return null;
    }

    private void OnValidate()
    {
        // Editor clamps keep the image at least 100 units on each side and the typing speed at
        // least one character per second.
        imageSize.x = Mathf.Max(100f, imageSize.x);
        imageSize.y = Mathf.Max(100f, imageSize.y);
        charactersPerSecond = Mathf.Max(1f, charactersPerSecond);
        inputDelaySeconds = Mathf.Max(0f, inputDelaySeconds);
    }
}
