// Stand-in for the Unity engine's UI and TextMeshPro components that the wheel uses: RawImage, Image,
// Button with its click event, and TextMeshProUGUI.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture;
    }

    public sealed class Image : Graphic { }

    public sealed class Button : Behaviour
    {
        public bool interactable = true;
        public Events.UnityEvent onClick { get; } = new();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
