using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MycopunkHealthNumbers
{
    // Building blocks for game-styled labels.
    internal static class GameText
    {
        // A TextMeshPro label copied from `template` and parented to `parent`. The copy's children are
        // destroyed, and `raycastTarget` is off because the label is purely visual.
        public static TextMeshProUGUI Create(TextMeshProUGUI template, Transform parent, string name)
        {
            var label = Object.Instantiate(template, parent, false);
            label.name = name;
            // Iterates backwards because children are removed while indexing; Destroy takes effect
            // at the end of the frame.
            for (int i = label.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(label.transform.GetChild(i).gameObject);

            label.raycastTarget = false;
            label.richText      = false;                                   // keep `<` out of stray formatting
            label.enableAutoSizing = false;                                // sizes are ours, not the game's
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode     = TextOverflowModes.Overflow;
            label.alignment        = TextAlignmentOptions.MidlineLeft;
            var rt = label.rectTransform;
            // Centred anchors with a left-middle pivot mean anchoredPosition places the text's
            // left edge, and it grows to the right.
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;
            // Cleared so the template's text never shows before the first SetText.
            label.text = "";
            label.gameObject.SetActive(true);
            return label;
        }

        // Turns the underlay of the label's material on or off, and sets its offset, softness and
        // colour. Used for the Shadow setting.
        public static void SetShadow(TextMeshProUGUI label, bool on, Color color)
        {
            // fontMaterial returns a per-label material instance, so the underlay does not change
            // the template's shared material.
            var mat = label.fontMaterial;
            if (mat == null) return;
            if (on)
            {
                mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                mat.SetColor(ShaderUtilities.ID_UnderlayColor, color);
                mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
                mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
                mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.3f);
            }
            else
            {
                mat.DisableKeyword(ShaderUtilities.Keyword_Underlay);
            }
        }

        // Writes the label text only when it changed, so an unchanged label is not laid out again.
        public static void SetText(TextMeshProUGUI label, string text)
        {
            // The string comparison skips equal text; the reference comparison also catches a null
            // compared with a null.
            if (label.text != text && label.text != (object)text)
                label.text = text;
        }

        public static void SetActive(TextMeshProUGUI label, bool on)
        {
            if (label.gameObject.activeSelf != on) label.gameObject.SetActive(on);
        }
    }
}
