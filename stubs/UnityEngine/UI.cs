// Stand-in for the Unity engine: UI components, events and text.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        /// <summary>
        /// This is a material of its own, set only by name. Unity derives it from the image's
        /// material.
        /// </summary>
        public Material materialForRendering { get; } = new Material();
        internal override string Describe() => materialForRendering.ToString();
    }

    public class RawImage : Component
    {
        public Texture2D texture;
        internal override string Describe() => texture == null ? "" : $" texture {texture.width}x{texture.height}";
    }

    public class Button : Component
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text;
        internal override string Describe() => $" text \"{text}\"";
    }
}
