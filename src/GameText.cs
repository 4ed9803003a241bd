/*
 * Creates HUD labels styled after a template label and switches a TextMesh Pro underlay shadow on
 * them on or off.
 */
using TMPro;
using UnityEngine;

namespace MycopunkHealthNumbers;

// Labels made from the game's HUD text, and an underlay shadow for them.
internal static class GameText
{
    /// <summary>
    /// Clones the template through the shared helper, anchors it at the parent's centre with a
    /// left-middle pivot, resets rotation and scale, and returns it empty and active. Callers may
    /// then override this layout.
    /// </summary>
    public static TextMeshProUGUI Create(TextMeshProUGUI template, Transform parent, string name)
    {
        var text = MycopunkShared.GameHudText.Create(template, parent, name);
        text.alignment = TextAlignmentOptions.BottomLeft;
        var t = text.rectTransform;
        var m = new Vector2(0.5f, 0.5f);
        t.anchorMax = m;
        t.anchorMin = m;
        t.pivot = new Vector2(0f, 0.5f);
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        text.text = "";
        text.gameObject.SetActive(true);
        return text;
    }

    // Underlay shadow behind the glyphs; off turns the underlay off again.
    public static void SetShadow(TextMeshProUGUI label, bool on, Color color)
    {
        // fontMaterial gives this label its own material instance, so the underlay does not change
        // other text that uses the same font.
        var mat = label.fontMaterial;
        if (mat == null) return;
        if (on)
        {
            mat.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            mat.SetColor(ShaderUtilities.ID_UnderlayColor, color);
            // Shifts the shadow 0.6 right and 0.6 down, with softness 0.3.
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
            mat.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
            mat.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.3f);
            return;
        }

        mat.DisableKeyword(ShaderUtilities.Keyword_Underlay);
    }
}
