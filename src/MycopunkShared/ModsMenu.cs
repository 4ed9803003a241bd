using BepInEx;
using HarmonyLib;

namespace MycopunkShared;

internal static class ModsMenu
{
    public static void Install(Harmony harmony, BaseUnityPlugin plugin) { }
}
