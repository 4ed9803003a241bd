// Stand-in for the engine's UI graphics (UnityEngine.UI) and TextMeshPro (TMPro): components that
// hold what they would draw (text, size, style, colour) and render nothing.
using UnityEngine;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>The nearest Canvas above (or on) this graphic.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }
}

namespace TMPro
{
    using UnityEngine.UI;

    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        MidlineLeft = 0x2001, Midline = 0x2002, MidlineRight = 0x2004
    }

    public static class ShaderUtilities
    {
        public const string Keyword_Underlay = "UNDERLAY_ON";
        /// <summary>
        /// These ids are fixed here; TextMeshPro gets them from Shader.PropertyToID.
        /// </summary>
        public static readonly int ID_UnderlayColor = 1;
        public static readonly int ID_UnderlayOffsetX = 2;
        public static readonly int ID_UnderlayOffsetY = 3;
        public static readonly int ID_UnderlaySoftness = 4;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        Material m_InstanceMaterial;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public Material fontSharedMaterial { get; set; } = new() { name = "Font Material" };

        /// <summary>This label's own copy of the font material, made on first use.</summary>
        public Material fontMaterial => m_InstanceMaterial ??= new Material(fontSharedMaterial) { name = fontSharedMaterial.name + " (Instance)" };

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (TMP_Text)base.CloneFor(owner);
            copy.m_InstanceMaterial = null;
            return copy;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
