// Stand-in for the Unity engine's UI package, written for this project: the UI components keep the
// state that the scripts set; a button is clicked through StandIn.Engine.Click.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        private float fill = 1f;

        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
    }

    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public sealed class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
