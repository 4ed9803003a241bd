using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MycopunkShared
{
    // Building blocks for game-styled labels.
    internal static class GameHudText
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

        // Writes the label text only when it changed, so an unchanged label is not laid out again.
        public static void SetText(TextMeshProUGUI label, string text)
        {
            // The string comparison also treats a null compared with a null as equal.
            if (label.text != text)
                label.text = text;
        }

        public static void SetActive(TextMeshProUGUI label, bool on)
        {
            if (label.gameObject.activeSelf != on) label.gameObject.SetActive(on);
        }
    }
}
