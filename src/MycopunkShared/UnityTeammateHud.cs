using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace MycopunkShared;

// Extra lines under a teammate's name on the game's teammate HUD, each kept by an id.
internal static class UnityTeammateHud
{
    private static readonly FieldInfo NameField = typeof(TeammateHUD).GetField("nameText", BindingFlags.Instance | BindingFlags.NonPublic);

    // Each HUD's lines, lowest order first; the table lets go of a HUD the game drops.
    private static readonly ConditionalWeakTable<TeammateHUD, List<(string Id, int Order, TextMeshProUGUI Text)>> Lines = new();

    // True when the game's TeammateHUD has its name text.
    public static bool Available => NameField != null && NameField.FieldType == typeof(TextMeshProUGUI);

    // A copy of the name text, stacked under the name by order (lower is closer); a known id gets its line back.
    public static TextMeshProUGUI AddText(TeammateHUD hud, string id, int order)
    {
        var lines = Lines.GetOrCreateValue(hud);
        foreach (var line in lines)
            if (line.Id == id) return line.Text;

        var name = (TextMeshProUGUI)NameField.GetValue(hud);
        var text = GameHudText.Create(name, name.transform.parent, id);
        int at = lines.FindIndex(l => l.Order > order);
        lines.Insert(at < 0 ? lines.Count : at, (id, order, text));
        Stack(name, lines);
        return text;
    }

    // Takes the line away; the lines below move up into its place.
    public static void Remove(TeammateHUD hud, string id)
    {
        if (!Lines.TryGetValue(hud, out var lines)) return;
        int at = lines.FindIndex(l => l.Id == id);
        if (at < 0) return;
        Object.Destroy(lines[at].Text.gameObject);
        lines.RemoveAt(at);
        Stack((TextMeshProUGUI)NameField.GetValue(hud), lines);
    }

    // Lines one under another from the name's bottom edge, left edges on the name's.
    private static void Stack(TextMeshProUGUI name, List<(string Id, int Order, TextMeshProUGUI Text)> lines)
    {
        RectTransform n = name.rectTransform;
        Rect r = n.rect;
        float x = n.localPosition.x + r.xMin, y = n.localPosition.y + r.yMin;
        foreach (var line in lines)
        {
            float h = line.Text.rectTransform.rect.height;
            line.Text.rectTransform.localPosition = new Vector3(x, y - h / 2f, 0f);
            y -= h;
        }
    }
}
