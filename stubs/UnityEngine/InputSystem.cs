// Stand-in for the Unity Input System package, written for this project: the keyboard and mouse
// that the scripts poll. A press that the start or a test gives (StandIn.Engine.PressKey,
// PressMouse) is seen during the next frame only, as a key pressed and released within it.
using System;
using StandIn;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private bool queued;
        private long pressedFrame = -1;

        public bool isPressed => pressedFrame == World.Frame;
        public bool wasPressedThisFrame => pressedFrame == World.Frame;

        internal void Queue() => queued = true;

        internal void BeginFrame()
        {
            if (queued)
                pressedFrame = World.Frame;
            queued = false;
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; private set; } = new Keyboard();

        public ButtonControl anyKey { get; } = new ButtonControl();
        public ButtonControl qKey { get; } = new ButtonControl();
        public ButtonControl wKey { get; } = new ButtonControl();
        public ButtonControl eKey { get; } = new ButtonControl();
        public ButtonControl rKey { get; } = new ButtonControl();

        /// <summary>
        /// q, w, e, r, or space (which only any-key sees).
        /// </summary>
        internal void Press(string key)
        {
            ButtonControl control = key switch
            {
                "q" => qKey,
                "w" => wKey,
                "e" => eKey,
                "r" => rKey,
                "space" => null,
                _ => throw new ArgumentException($"The keyboard has no key '{key}'; use q, w, e, r or space.", nameof(key)),
            };
            control?.Queue();
            anyKey.Queue();
        }

        internal void BeginFrame()
        {
            foreach (ButtonControl control in new[] { anyKey, qKey, wKey, eKey, rKey })
                control.BeginFrame();
        }

        internal static void Forget() => current = new Keyboard();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; private set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        internal static void Forget() => current = new Mouse();
    }
}
