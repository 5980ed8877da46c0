// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// the components the panel builds, holding their settings. Nothing is drawn or laid out.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Derives straight from Behaviour here. In Unity, Graphic derives from UIBehaviour, a
    /// MonoBehaviour, and draws through a CanvasRenderer.
    /// </summary>
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class LayoutElement : Behaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public sealed class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public sealed class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    /// <summary>
    /// An empty component here, unlike Unity's InputField, which holds the typed text and its
    /// events. TMP_InputField below is just as empty.
    /// </summary>
    public sealed class InputField : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, Midline, MidlineRight, BottomLeft }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public sealed class TMP_FontAsset : Object { }
    public sealed class TMP_InputField : Behaviour { }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; }
        public Vector4 margin { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }

        /// <summary>No font metrics: half the font size a character.</summary>
        public float preferredWidth => text.Length * fontSize / 2f;
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
