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
        var patched = new List<PatchClassProcessor>();
        try
        {
            foreach (Type patchClass in patchClasses)
            {
                var processor = harmony.CreateClassProcessor(patchClass);
                processor.Patch();
                patched.Add(processor);
            }
        }
        catch
        {
            // Each processor removes only its own class's patches.
            foreach (var processor in patched) processor.Unpatch();
            throw;
        }
    }
}
