// Engine stand-in (UnityEngine.UI, TMPro): UI graphics, images and text components. A plain stand-in, not the engine or the text package.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>A drawn UI element: a colour on a RectTransform under a Canvas. Draws nothing, keeps what is set.</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get { CanvasRenderer r = GetComponent<CanvasRenderer>(); return r != null ? r : gameObject.AddComponent<CanvasRenderer>(); }
        }

        /// <summary>Like the engine, a graphic turns its object's Transform into a RectTransform.</summary>
        internal void OnStandInAdded()
        {
            if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>();
        }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>An editable text line (terminal screen, lobby name); keeps its text.</summary>
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
