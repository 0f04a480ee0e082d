// Stand-in for the Unity engine, written for this project: audio, sprites, animation and the small
// canvas components. Nothing is heard or drawn; each keeps the state that the scripts set and the
// start reads.
using System;

namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        /// <summary>
        /// The clip counts as playing from the call on; nothing measures when it would be heard.
        /// </summary>
        public void PlayScheduled(double time) => Play();

        public void Stop() => isPlaying = false;

        /// <summary>
        /// A one-shot plays over the source's own clip and leaves its state alone.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] samples = Array.Empty<float>();
        private int frequency;

        private AudioClip()
        {
        }

        public float length => frequency > 0 ? samples.Length / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool LoadAudioData() => true;

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }
    }

    public sealed class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// A screen-space overlay canvas: with no camera, screen coordinates are world x and y.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public sealed class RuntimeAnimatorController : Object
    {
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int fullPathHash) => this.fullPathHash = fullPathHash;

        public int fullPathHash { get; }
    }

    /// <summary>
    /// Keeps the state last played; with no controller asset there are no clips to sample.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        private int stateHash;

        public RuntimeAnimatorController runtimeAnimatorController { get; }

        public void Play(string stateName, int layer, float normalizedTime) => Play(Hash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash, int layer, float normalizedTime) => stateHash = stateNameHash;

        public void Rebind() => stateHash = 0;

        public void Update(float deltaTime)
        {
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(stateHash);

        private static int Hash(string name)
        {
            // FNV-1a: the same name always gives the same hash, in every run.
            uint hash = 2166136261;
            foreach (char c in name)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    public sealed class AnimationClip : Object
    {
        private AnimationClip()
        {
        }

        public float length => 0f;
        public bool isLooping => false;

        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }
    }
}
