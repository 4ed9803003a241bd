using System;
using HarmonyLib;
using UnityEngine;

namespace MycopunkHealthNumbers;

// The local player's temporary max-health cap, read when Player.UpdateTarget runs.
internal static class CapTracker
{
    public static bool Installed { get; private set; }

    public static void Install(Harmony harmony)
    {
        try { harmony.CreateClassProcessor(typeof(UpdateTargetPatch)).Patch(); Installed = true; }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not hook Player.UpdateTarget; the max-health cap is not shown. {e}"); }
    }

    private static float _cap = 1f;
    private static int _frame = -1;

    // The cap seen in the last couple of frames, or 1 when it is stale or not hooked.
    public static float Current => Installed && Time.frameCount - _frame <= 2 ? _cap : 1f;

    [HarmonyPatch(typeof(Pigeon.Movement.Player), "UpdateTarget")]
    private static class UpdateTargetPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Pigeon.Movement.Player __instance)
        {
            // Other Player instances are ignored.
            if (!ReferenceEquals(__instance, Pigeon.Movement.Player.LocalPlayer)) return;
            _cap = __instance.tempMaxHealthCap;
            // Current uses this for 2 frames, e.g. set at frame 100, read until frame 102, then 1.
            _frame = Time.frameCount;
        }
    }
}
