// Stand-in for the Unity engine, written for this project: pointer clicks, which the start hands to
// an object's handlers (StandIn.Engine.PointerClick) in place of the engine's event system.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        internal PointerEventData(Vector2 position) => this.position = position;

        /// <summary>
        /// Always null: the canvas is a screen-space overlay, which needs no camera.
        /// </summary>
        public Camera pressEventCamera => null;
        public Vector2 position { get; }
    }
}
