/*
 * Stand-in for the Unity engine's UI and event system (namespaces UnityEngine.UI and
 * UnityEngine.EventSystems), which cannot be had here: an image, a text, and the two pointer
 * handler interfaces with their event data. Nothing is drawn.
 */
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple }

        private Sprite replacement;

        public Sprite sprite { get; set; }

        /// <summary>
        /// The sprite drawn: the override when one is set, otherwise the sprite.
        /// </summary>
        public Sprite overrideSprite { get => replacement ? replacement : sprite; set => replacement = value; }

        public Type type { get; set; }
        public Material material { get; set; }
        public Color color { get; set; } = Color.white;
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IDropHandler
    {
        void OnDrop(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left }

        public InputButton button;
    }
}
