/*
 * Keeps one master volume as an integer step from 0 to MaximumStep, stored in PlayerPrefs and
 * applied to AudioListener.volume before the first scene loads. SetVolumeStep saves, applies and
 * raises VolumeChanged for subscribers such as the volume bar.
 */
using System;
using UnityEngine;

/// <summary>
/// Shared persisted volume settings for every menu and battle scene.
/// </summary>
public static class GameAudioSettings
{
    public const int MaximumStep = 9;

    private const int DefaultStep = MaximumStep;
    private const string VolumeStepKey = "audio.master-volume-step";
    private const string LegacyMusicVolumeStepKey = "audio.music-volume-step";

    public static event Action<float> VolumeChanged;

    public static int VolumeStep =>
        Mathf.Clamp(PlayerPrefs.GetInt(VolumeStepKey, ReadLegacyStep()), 0, MaximumStep);

    public static float Volume => StepToVolume(VolumeStep);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplySavedVolume() => AudioListener.volume = Volume;

    public static void SetVolumeStep(int step)
    {
        int savedStep = Mathf.Clamp(step, 0, MaximumStep);
        float volume = StepToVolume(savedStep);
        PlayerPrefs.SetInt(VolumeStepKey, savedStep);
        PlayerPrefs.Save();
        AudioListener.volume = volume;
        VolumeChanged?.Invoke(volume);
    }

    public static float StepToVolume(int step) =>
        Mathf.Clamp(step, 0, MaximumStep) / (float)MaximumStep;

    private static int ReadLegacyStep()
    {
        if (!PlayerPrefs.HasKey(LegacyMusicVolumeStepKey))
            return DefaultStep;

        int legacy = Mathf.Clamp(PlayerPrefs.GetInt(LegacyMusicVolumeStepKey, DefaultStep), 0, MaximumStep);
        return Mathf.RoundToInt(legacy / (float)MaximumStep * MaximumStep);
    }
}
