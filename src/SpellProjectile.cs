using DG.Tweening;
using UnityEngine;

/// <summary>
/// One visual spell in flight. It owns the DOTween movement, so source and destination
/// may be random or animated at runtime without replacing or changing the prefab.
/// </summary>
public class SpellProjectile : MonoBehaviour
{
    [Header("Prefab animation")]
    [SerializeField] private AnimationClip spriteAnimationClip;
    [SerializeField, Min(0.01f)] private float spriteAnimationSpeed = 1f;

    private Tween movement;
    private Animator projectileAnimator;
    private float spriteAnimationTime;

    private void Awake()
    {
        projectileAnimator = GetComponentInChildren<Animator>(true);
    }

    private void Update()
    {
        // Without a usable clip the projectile relies on its Animator, so Update leaves the sprite
        // alone.
        if (spriteAnimationClip == null || spriteAnimationClip.length <= 0f)
        {
            return;
        }

        // Speed is floored at 0.01 even if the serialized value was forced below the Min
        // attribute, so time never runs backwards or stops.
        spriteAnimationTime += Time.deltaTime * Mathf.Max(
            0.01f,
            spriteAnimationSpeed);
        // A looping clip wraps, e.g. 1.3 s into a 0.5 s clip samples 0.3 s; a one-shot clip holds
        // on its last frame.
        float sampledTime = spriteAnimationClip.isLooping
            ? Mathf.Repeat(spriteAnimationTime, spriteAnimationClip.length)
            : Mathf.Min(spriteAnimationTime, spriteAnimationClip.length);

        // Sampling an authored AnimationClip directly sets the SpriteRenderer's sprite,
        // without creating another Animator/AnimatorController asset.
        spriteAnimationClip.SampleAnimation(gameObject, sampledTime);
    }

    /// <summary>
    /// Interpolates a deterministic quadratic Bezier path. The midpoint control is raised
    /// away from the line between the endpoints to create the requested arc.
    /// </summary>
    public void PlayCurved(
        Vector3 start,
        Vector3 destination,
        float arcHeight,
        float duration,
        System.Action onImpact)
    {
        Prepare(start);

        // DOTween animates this local progress value rather than the position, so the Bezier shape
        // stays exact while the easing only changes speed along it.
        float progress = 0f;
        movement = DOTween.To(
            () => progress,
            value => {
                progress = value;
                transform.position = EvaluateArc(
                    start,
                    destination,
                    arcHeight,
                    value);
            },
            1f,
            Mathf.Max(0.01f, duration)).SetEase(Ease.InQuad);

        StartMovement(movement, onImpact);
    }

    public void PlayStraight(
        Vector3 start,
        Vector3 destination,
        float duration,
        System.Action onImpact)
    {
        Prepare(start);
        movement = transform.DOMove(destination, Mathf.Max(0.01f, duration))
            .SetEase(Ease.Linear);
        StartMovement(movement, onImpact);
    }

    public void PlayStationary(Vector3 position, float duration, System.Action onComplete = null)
    {
        Prepare(position);
        // The empty delayed call only serves as a timer, so a stationary effect gets the same
        // completion and self-destroy path as a moving one.
        movement = DOVirtual.DelayedCall(Mathf.Max(0.01f, duration), () => { });
        StartMovement(movement, onComplete);
    }

    /// <summary>
    /// Quadratic Bezier: start and destination stay exact, while control creates the arc.
    /// </summary>
    public static Vector3 EvaluateArc(
        Vector3 start,
        Vector3 destination,
        float arcHeight,
        float progress)
    {
        // Progress is clamped, so values outside 0..1 give the endpoints instead of extrapolating
        // past them.
        float t = Mathf.Clamp01(progress);
        float inverse = 1f - t;
        // Negative arc heights flatten to a straight line. With start (0,0,0), destination (4,0,0)
        // and height 3 the control is (2,3,0), and the peak at t = 0.5 sits at height 1.5, half
        // the control height.
        Vector3 control = Vector3.Lerp(start, destination, 0.5f)
            + Vector3.up * Mathf.Max(0f, arcHeight);
        return inverse * inverse * start
             + 2f * inverse * t * control
             + t * t * destination;
    }

    private void Prepare(Vector3 start)
    {
        // Kills any earlier tween first, so a reused projectile never has two tweens driving its
        // position or firing two callbacks.
        movement?.Kill();
        transform.position = start;
        RestartAnimation();
    }

    private void RestartAnimation()
    {
        if (projectileAnimator == null)
        {
            projectileAnimator = GetComponentInChildren<Animator>(true);
        }

        if (spriteAnimationClip != null && spriteAnimationClip.length > 0f)
        {
            if (projectileAnimator != null)
            {
                // The Animator is disabled so it does not overwrite the sprite set by sampling the
                // clip.
                projectileAnimator.enabled = false;
            }

            spriteAnimationTime = 0f;
            spriteAnimationClip.SampleAnimation(gameObject, 0f);
            return;
        }

        if (projectileAnimator == null || projectileAnimator.runtimeAnimatorController == null)
        {
            return;
        }

        projectileAnimator.enabled = true;

        // Projectiles must work immediately with existing Animator prefabs without
        // requiring a one-shot transition. Restart the controller's current state and
        // sample it once so the first frame has valid sprite/effect data before movement.
        projectileAnimator.Rebind();
        projectileAnimator.Update(0f);
        int currentState = projectileAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
        // A hash of 0 means no valid state was found after rebinding, so Play is skipped.
        if (currentState != 0)
        {
            projectileAnimator.Play(currentState, 0, 0f);
        }
        // A second zero-length update applies the restarted state before the first rendered frame.
        projectileAnimator.Update(0f);
    }

    private void StartMovement(Tween tween, System.Action onImpact)
    {
        // Linking to the GameObject kills the tween if the projectile is destroyed early; in that
        // case OnComplete never runs, so the impact callback is skipped.
        movement = tween.SetLink(gameObject, LinkBehaviour.KillOnDestroy)
            .OnComplete(() => Complete(onImpact));
    }

    private void Complete(System.Action onImpact)
    {
        // Clearing the field first stops OnDisable, which runs during Destroy, from killing a
        // tween that has already completed.
        movement = null;
        // The callback runs before Destroy, so it can still read this projectile this frame.
        onImpact?.Invoke();
        Destroy(gameObject);
    }

    private void OnDisable()
    {
        // Disabling mid-flight cancels the flight without invoking the impact callback.
        movement?.Kill();
        movement = null;
        spriteAnimationTime = 0f;
    }
}
