using System;
using System.Collections.Generic;
using HarmonyLib;

namespace MycopunkShared;

// Installing a mod's Harmony patches.
internal static class ModSetup
{
    // Patches each [HarmonyPatch] class. When one fails, what this call had patched is removed and
    // the exception rethrown, so the group is on or off as one.
    public static void PatchTogether(this Harmony harmony, params Type[] patchClasses)
    {
        var patched = new List<System.Reflection.MethodBase>();
        try
        {
            foreach (Type patchClass in patchClasses)
                patched.AddRange(harmony.CreateClassProcessor(patchClass).Patch());
        }
        catch
        {
            foreach (var method in patched) harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
            throw;
        }
    }
}
