using TMPro;

namespace MycopunkShared;

internal static class UnityTeammateHud
{
    public static bool Available => false;
    public static TextMeshProUGUI AddText(TeammateHUD hud, string id, int order) => null;
    public static void Remove(TeammateHUD hud, string id) { }
}
