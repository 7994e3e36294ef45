// Stand-in for the engine's UI components: they hold what is set on them, there is no layout or drawing (no real engine here).
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        /// <summary>
        /// Plain fields that only store what is set. In Unity, color is a property, and setting it
        /// marks the graphic dirty so it is rebuilt and redrawn. Here nothing else happens.
        /// </summary>
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public partial class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public partial class BaseMeshEffect : UIBehaviour { }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
