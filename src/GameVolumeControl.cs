/*
 * Turns a click on the bar into a volume step and mirrors the saved step on the bar's point
 * visuals. The points are the children of list_points, each with optional on and off children
 * whose raycasts are turned off so the bar itself receives the click. A click finds the point
 * whose screen-space centre is horizontally nearest, converts it to a step and saves it through
 * GameAudioSettings. The VolumeChanged event then refreshes each enabled bar.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Interactive volume bar used by the prologue and upgrade menu panels.
/// A press selects the nearest point and sets the matching volume step.
/// </summary>
[DisallowMultipleComponent]
public sealed class GameVolumeControl : MonoBehaviour, IPointerClickHandler
{
    private readonly List<GameObject> offVisuals = new List<GameObject>();
    private readonly List<GameObject> onVisuals = new List<GameObject>();
    private readonly List<RectTransform> pointRects = new List<RectTransform>();

    private void Awake()
    {
        CollectPointVisuals();
        Refresh();
    }

    private void OnEnable()
    {
        GameAudioSettings.VolumeChanged += HandleVolumeChanged;
        Refresh();
    }

    private void OnDisable()
    {
        GameAudioSettings.VolumeChanged -= HandleVolumeChanged;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (pointRects.Count == 0) return;

        // Centres are recomputed on each click in screen space with the press camera, so layout
        // changes are taken into account.
        var centers = new float[pointRects.Count];
        for (int i = 0; i < pointRects.Count; i++)
        {
            Vector3 worldCenter = pointRects[i].TransformPoint(
                pointRects[i].rect.center);
            centers[i] = RectTransformUtility.WorldToScreenPoint(
                eventData.pressEventCamera,
                worldCenter).x;
        }

        int clickedPoint = ClosestPointIndex(eventData.position.x, centers);
        GameAudioSettings.SetVolumeStep(
            GetRequestedStep(clickedPoint, GameAudioSettings.VolumeStep));
    }

    public static int ClosestPointIndex(float clickX, IReadOnlyList<float> pointCenters)
    {
        if (pointCenters == null || pointCenters.Count == 0)
            return 0;

        int closestIndex = 0;
        float shortestDistance = Mathf.Abs(clickX - pointCenters[0]);
        for (int i = 1; i < pointCenters.Count; i++)
        {
            float distance = Mathf.Abs(clickX - pointCenters[i]);
            // On a tie the earlier point wins.
            if (distance >= shortestDistance)
                continue;

            closestIndex = i;
            shortestDistance = distance;
        }

        // The index is capped at MaximumStep - 1, which is 8, so any points past the ninth map to
        // the top step.
        return Mathf.Clamp(closestIndex, 0, GameAudioSettings.MaximumStep - 1);
    }

    public static int GetRequestedStep(int clickedPointIndex, int currentStep)
    {
        int selectedStep = Mathf.Clamp(clickedPointIndex, 0, GameAudioSettings.MaximumStep - 1);
        // Pressing the first point while the step is already 1 turns the volume off: from step 3
        // it gives 1, and pressing it again gives 0; any other point i gives step i + 1.
        if (selectedStep == 0 && currentStep == 1)
            return 0;

        return selectedStep + 1;
    }

    private void HandleVolumeChanged(float _) => Refresh();

    private void CollectPointVisuals()
    {
        offVisuals.Clear();
        onVisuals.Clear();
        pointRects.Clear();

        var points = transform.Find("list_points");
        if (points == null) return;

        for (int i = 0; i < points.childCount; i++)
        {
            var point = points.GetChild(i);
            var off = point.Find("off");
            var on = point.Find("on");

            pointRects.Add(point as RectTransform);
            offVisuals.Add(off != null ? off.gameObject : null);
            onVisuals.Add(on != null ? on.gameObject : null);
            SetRaycastTarget(off, false);
            SetRaycastTarget(on, false);
        }
    }

    private static void SetRaycastTarget(Transform visual, bool value)
    {
        if (visual != null && visual.TryGetComponent(out UnityEngine.UI.Graphic graphic))
            graphic.raycastTarget = value;
    }

    private void Refresh()
    {
        // Retries collection when none were found earlier, for example if list_points had no
        // children yet.
        if (onVisuals.Count == 0)
            CollectPointVisuals();

        // Step 4 turns on the first four points and shows the off visual on the rest.
        int activeSegments = Mathf.Min(GameAudioSettings.VolumeStep, onVisuals.Count);
        for (int i = 0; i < onVisuals.Count; i++)
        {
            bool active = i < activeSegments;
            if (onVisuals[i] != null)
                onVisuals[i].SetActive(active);
            if (offVisuals[i] != null)
                offVisuals[i].SetActive(!active);
        }
    }
}
