using BepInEx;

namespace MycopunkShared;

internal static class Hotkeys
{
    public static void ReportConflicts(BaseUnityPlugin plugin) { }
}
