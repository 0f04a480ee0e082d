/*
 * Drives a metronome whose handle swings sinusoidally between two normalised boundaries and
 * crosses their midpoint once per beat. All timing is read from AudioSettings.dspTime relative to
 * firstCenterTime. Each Update first schedules the next tick sound a little ahead on the DSP
 * clock, then recomputes the handle position, moves the UI and raises CenterReached for any new
 * beat. Restart re-anchors the timeline; it is invoked on enable and when the tempo changes.
 * GetNearestBeat and IsInsideHitZone let callers judge input timing against the same clock. When
 * no clip is assigned, a short decaying sine tone is built in Awake and destroyed with the
 * component.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Метроном: handle качается между границами и проходит центр на каждой доле.
/// Тик планируется по DSP-времени; если клип не задан, генерируется простой тон.
/// </summary>
public class PingPongMetronomeUI : MonoBehaviour
{
    [Header("Timing")]
    [SerializeField, Min(1f)] private float beatsPerMinute = 60f;
    /// <summary>
    /// Delay before beat 0, in beats: Restart puts the first centre crossing this many beats after
    /// the current DSP time, so at 60 BPM the default 0.5 gives half a second.
    /// </summary>
    [SerializeField, Min(0f)] private float leadInBeats = 0.5f;

    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip tickSound;
    [Tooltip("Fine calibration relative to the visual centre. Zero plays exactly at the DSP centre.")]
    [SerializeField, Range(-1f, 1f)] private float tickSoundOffsetSeconds;

    [Header("Fallback tick")]
    [SerializeField] private bool generateTickWhenClipIsMissing = true;
    [SerializeField, Range(100f, 4000f)] private float generatedTickFrequency = 1200f;
    [SerializeField, Range(0.005f, 0.1f)] private float generatedTickDuration = 0.025f;
    [SerializeField, Range(0f, 1f)] private float generatedTickVolume = 0.35f;

    [Header("UI")]
    [SerializeField] private RectTransform track;
    [SerializeField] private RectTransform hitZone;
    [SerializeField] private RectTransform centerMarker;
    [SerializeField] private RectTransform handle;
    [SerializeField] private Image handleImage;
    [Tooltip("Handle sprite shown while spell input is unavailable.")]
    [SerializeField] private Sprite startHandleSprite;
    [Tooltip("Handle sprite shown while input is available inside the green zone.")]
    [SerializeField] private Sprite castAvailableHandleSprite;

    [Header("Normalised boundaries")]
    [Tooltip("Left and right values reached by the moving handle.")]
    [SerializeField] private float leftBoundary = -1f;
    [SerializeField] private float rightBoundary = 1f;
    [Tooltip("Input is accepted while the handle is between these values.")]
    [SerializeField] private float hitZoneLeft = -0.2f;
    [SerializeField] private float hitZoneRight = 0.2f;

    /// <summary>
    /// DSP time of beat 0. Every beat position in this class is (dspTime - firstCenterTime) /
    /// SecondsPerBeat, which is negative during the lead-in.
    /// </summary>
    private double firstCenterTime;
    /// <summary>
    /// Index of the next beat whose tick has not yet been handed to the audio source; Restart
    /// resets it to 0.
    /// </summary>
    private long nextTickSoundToSchedule;
    /// <summary>
    /// Current normalised handle position between leftBoundary and rightBoundary, recomputed by
    /// UpdateSample.
    /// </summary>
    private float position;
    private AudioClip generatedTick;
    private bool castAvailable;
    /// <summary>
    /// Highest beat already reported through CenterReached; it starts at -1 so that beat 0 is the
    /// first to fire.
    /// </summary>
    private long lastCenterNotified = -1L;
    /// <summary>
    /// How many seconds ahead of its DSP time a tick is handed to PlayScheduled.
    /// </summary>
    private const double AudioScheduleLeadSeconds = 0.1;

    /// <summary>
    /// Raised from Update with the beat index, at most once per index and in rising order; a frame
    /// that skips several beats reports only the latest one.
    /// </summary>
    public event Action<long> CenterReached;

    public float BeatsPerMinute
    {
        get => beatsPerMinute;
        // Clamped to at least 1 so SecondsPerBeat never divides by zero; while the component is
        // disabled, the restart waits for OnEnable.
        set
        {
            beatsPerMinute = Mathf.Max(1f, value);
            if (isActiveAndEnabled)
            {
                Restart();
            }
        }
    }

    public float SecondsPerBeat => 60f / beatsPerMinute;
    public float Position => position;
    public float HitZoneLeft => hitZoneLeft;
    public float HitZoneRight => hitZoneRight;
    public bool IsInsideHitZone => position >= hitZoneLeft && position <= hitZoneRight;
    /// <summary>
    /// Fraction of the current beat elapsed since the last centre crossing, in [0, 1). Mathf.Repeat
    /// keeps it positive during the lead-in, so -0.25 beats reads as 0.75.
    /// </summary>
    public float BeatProgress => Mathf.Repeat((float)((AudioSettings.dspTime - firstCenterTime) / SecondsPerBeat), 1f);

    private void Awake()
    {
        ResolveHandleImage();
        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        // Ticks are started only through PlayScheduled or PlayOneShot, and a spatialBlend of 0
        // plays them as 2D sound regardless of position.
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 0f;

        if (tickSound == null && generateTickWhenClipIsMissing)
        {
            generatedTick = CreateGeneratedTick();
        }

        AudioClip clip = tickSound != null ? tickSound : generatedTick;
        if (clip != null)
        {
            // Loads the clip's audio data here rather than at the first scheduled tick.
            clip.LoadAudioData();
        }
    }

    private void OnEnable()
    {
        Restart();
    }

    private void OnDisable()
    {
        // The handle returns to the start sprite while the metronome is inactive.
        castAvailable = false;
        UpdateHandleAppearance();
    }

    private void OnDestroy()
    {
        if (generatedTick != null)
        {
            Destroy(generatedTick);
        }
    }

    private void Update()
    {
        ScheduleUpcomingTickSound();
        UpdateSample();
        UpdateVisual();
        NotifyCenterCrossing();
    }

    public void Restart()
    {
        // Beat 0 lands leadInBeats beats from now; for example, at 120 BPM with a 0.5 lead-in it
        // is 0.25 s ahead.
        firstCenterTime = AudioSettings.dspTime + SecondsPerBeat * leadInBeats;
        lastCenterNotified = -1L;
        nextTickSoundToSchedule = 0L;
        if (audioSource != null)
        {
            // Stops the source so that a tick already scheduled against the old timeline doesn't
            // sound.
            audioSource.Stop();
        }

        // Refreshes the sound schedule and the handle immediately, so the new timeline shows
        // before the next Update.
        ScheduleUpcomingTickSound();
        UpdateSample();
        UpdateVisual();
    }

    /// <summary>
    /// Rounds the current beat position to the nearest beat; signedError is the distance from it in
    /// seconds, negative when early. For example, 3.8 beats at 0.5 s per beat gives beat 4 and a
    /// signedError of -0.1.
    /// </summary>
    public void GetNearestBeat(out long beat, out float error, out float signedError)
    {
        double beatPosition = (AudioSettings.dspTime - firstCenterTime) / SecondsPerBeat;
        beat = (long)Math.Floor(beatPosition + 0.5);
        signedError = (float)(beatPosition - beat) * SecondsPerBeat;
        error = Mathf.Abs(signedError);
    }

    public void SetCastAvailable(bool value)
    {
        castAvailable = value;
        UpdateHandleAppearance();
    }

    private void UpdateSample()
    {
        double beatPosition = (AudioSettings.dspTime - firstCenterTime) / SecondsPerBeat;
        // sin(pi * beats) is 0 on every whole beat and ±1 halfway between, so the handle sits at
        // the midpoint on each beat and a full left-right swing takes two beats. At Restart with a
        // 0.5 lead-in the position is -0.5 beats, so the handle starts at leftBoundary.
        float wave = Mathf.Sin(Mathf.PI * (float)beatPosition);
        position = Mathf.Lerp(leftBoundary, rightBoundary, (wave + 1f) * 0.5f);
    }

    private void NotifyCenterCrossing()
    {
        double beatPosition = (AudioSettings.dspTime - firstCenterTime) / SecondsPerBeat;
        // Nothing is reported during the lead-in.
        if (beatPosition < 0d)
        {
            return;
        }

        // Floor rather than rounding, so the event fires on the first frame at or after the
        // crossing.
        long beat = (long)Math.Floor(beatPosition);
        if (beat <= lastCenterNotified)
        {
            return;
        }

        lastCenterNotified = beat;
        CenterReached?.Invoke(beat);
    }

    private void ScheduleUpcomingTickSound()
    {
        AudioClip clip = tickSound != null ? tickSound : generatedTick;
        if (audioSource == null || clip == null)
        {
            return;
        }

        double now = AudioSettings.dspTime;
        // Tick N is due at beat N's centre plus the calibration offset. At 60 BPM with a 0.5 s
        // lead-in from DSP time T and no offset, tick 0 is at T+0.5 and is not scheduled until
        // dspTime reaches T+0.4.
        double tickTime = firstCenterTime + nextTickSoundToSchedule * SecondsPerBeat + tickSoundOffsetSeconds;
        // The tick is not yet within the lead window, so a later Update picks it up; each call
        // handles at most one tick.
        if (tickTime > now + AudioScheduleLeadSeconds)
        {
            return;
        }

        if (tickTime > now)
        {
            // Assigning the clip each time makes PlayScheduled use whichever clip is currently
            // chosen.
            audioSource.clip = clip;
            audioSource.PlayScheduled(tickTime);
        }
        else
        {
            // A tick already in the past, for example after a long frame or a negative offset,
            // plays immediately instead of being dropped. Older ticks that are also past are
            // skipped, so a hitch of several beats gives one late tick, not a burst.
            audioSource.PlayOneShot(clip);
            while (firstCenterTime + (nextTickSoundToSchedule + 1) * SecondsPerBeat + tickSoundOffsetSeconds <= now)
            {
                nextTickSoundToSchedule++;
            }
        }

        // Advances past the tick just played or scheduled.
        nextTickSoundToSchedule++;
    }

    private AudioClip CreateGeneratedTick()
    {
        // Uses the mixer's output rate, with 8000 Hz as a floor; at 48000 Hz and 0.025 s this
        // gives 1200 samples, and never fewer than one.
        int sampleRate = Mathf.Max(8000, AudioSettings.outputSampleRate);
        int sampleCount = Mathf.Max(1, Mathf.CeilToInt(sampleRate * generatedTickDuration));
        float[] samples = new float[sampleCount];
        for (int index = 0; index < sampleCount; index++)
        {
            float time = (float)index / sampleRate;
            // The envelope falls linearly from 1 towards 0 and is then squared, so the tone decays
            // quickly and ends near zero.
            float envelope = 1f - (float)index / sampleCount;
            envelope *= envelope;
            samples[index] = Mathf.Sin(2f * Mathf.PI * generatedTickFrequency * time) * envelope * generatedTickVolume;
        }

        // A mono, non-streamed clip that holds the whole tone in memory.
        AudioClip clip = AudioClip.Create("Generated metronome tick", sampleCount, 1, sampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private void UpdateVisual()
    {
        if (track == null)
        {
            return;
        }

        float minX = track.rect.xMin;
        float maxX = track.rect.xMax;
        if (handle != null)
        {
            float handleWidth = handle.rect.width;
            // Shrinks the travel range by the handle's width on each side of its pivot, so the
            // handle stays inside the track; for example, a track of -200..200 and a handle of
            // width 40 with pivot 0.5 gives -180..180.
            minX += handleWidth * handle.pivot.x;
            maxX -= handleWidth * (1f - handle.pivot.x);
            // Position maps linearly onto that range, so leftBoundary lands at minX and
            // rightBoundary at maxX.
            float t = Mathf.InverseLerp(leftBoundary, rightBoundary, position);
            Vector2 handlePosition = handle.anchoredPosition;
            handlePosition.x = Mathf.Lerp(minX, maxX, t);
            handle.anchoredPosition = handlePosition;
        }

        if (hitZone != null)
        {
            // Mapped onto the handle's range, so the handle's pivot is inside the drawn zone exactly
            // while IsInsideHitZone is true.
            float zoneLeftX = Mathf.Lerp(minX, maxX, Mathf.InverseLerp(leftBoundary, rightBoundary, hitZoneLeft));
            float zoneRightX = Mathf.Lerp(minX, maxX, Mathf.InverseLerp(leftBoundary, rightBoundary, hitZoneRight));
            Vector2 zoneSize = hitZone.sizeDelta;
            // With boundaries -1..1, a zone of -0.2..0.2 and a range of -180..180, the edges are
            // -36 and 36, giving a width of 72 centred at 0.
            zoneSize.x = Mathf.Max(0f, zoneRightX - zoneLeftX);
            hitZone.sizeDelta = zoneSize;
            Vector2 zonePosition = hitZone.anchoredPosition;
            zonePosition.x = (zoneLeftX + zoneRightX) * 0.5f;
            hitZone.anchoredPosition = zonePosition;
        }

        if (centerMarker != null)
        {
            Vector2 markerPosition = centerMarker.anchoredPosition;
            // The marker is placed at the track's midpoint.
            markerPosition.x = (track.rect.xMin + track.rect.xMax) * 0.5f;
            centerMarker.anchoredPosition = markerPosition;
        }

        // The sprite swap is skipped when OnValidate calls this in edit mode.
        if (Application.isPlaying)
        {
            UpdateHandleAppearance();
        }
    }

    private void ResolveHandleImage()
    {
        if (handleImage == null && handle != null)
        {
            handleImage = handle.GetComponent<Image>();
        }
    }

    private void UpdateHandleAppearance()
    {
        ResolveHandleImage();
        if (handleImage == null)
        {
            return;
        }

        // The cast sprite is used only when input is available and a cast sprite is assigned; if
        // the result is null, the current sprite stays unchanged.
        Sprite sprite = castAvailable && castAvailableHandleSprite != null ? castAvailableHandleSprite : startHandleSprite;
        if (sprite != null && handleImage.sprite != sprite)
        {
            handleImage.sprite = sprite;
        }
    }

    private void OnValidate()
    {
        beatsPerMinute = Mathf.Max(1f, beatsPerMinute);
        leadInBeats = Mathf.Max(0f, leadInBeats);
        // Keeps the boundaries at least 0.01 apart so that InverseLerp in UpdateVisual has a
        // non-empty range.
        rightBoundary = Mathf.Max(leftBoundary + 0.01f, rightBoundary);
        // Both zone edges are clamped to straddle the boundaries' midpoint, where the handle crosses
        // on each beat, so the centre crossing always lies inside the hit zone.
        float center = (leftBoundary + rightBoundary) * 0.5f;
        hitZoneLeft = Mathf.Clamp(hitZoneLeft, leftBoundary, center);
        hitZoneRight = Mathf.Clamp(hitZoneRight, center, rightBoundary);
        tickSoundOffsetSeconds = Mathf.Clamp(tickSoundOffsetSeconds, -1f, 1f);
        generatedTickFrequency = Mathf.Clamp(generatedTickFrequency, 100f, 4000f);
        generatedTickDuration = Mathf.Clamp(generatedTickDuration, 0.005f, 0.1f);
        generatedTickVolume = Mathf.Clamp01(generatedTickVolume);
        ResolveHandleImage();
        // Editor changes show on the track without entering play mode.
        UpdateVisual();
    }
}
