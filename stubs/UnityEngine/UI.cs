// Stand-in for the Unity engine (not the engine): the UI components and events the game's scripts
// use. Nothing is drawn; the host reads the texts and clicks the buttons.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; } = string.Empty;
    }

    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public Sprite sprite { get; set; }

        /// <summary>Sprites here are one unit in size, so the native size is scale one.</summary>
        public void SetNativeSize()
        {
            transform.localScale = Vector3.one;
        }
    }

    public class Button : Behaviour
    {
        public Events.UnityEvent onClick { get; } = new Events.UnityEvent();

        public bool interactable { get; set; } = true;
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>Imported by the game's scripts, which call none of it.</summary>
    public static class Assert
    {
    }
}
