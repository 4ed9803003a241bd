using HarmonyLib;
using Pigeon.Movement;

namespace MycopunkHealthNumbers
{
    // Reads the game's temporary maximum-health cap (`Player.tempMaxHealthCap`) for the local player
    // in a prefix on `Player.UpdateTarget`. 1.0 = full, below 1.0 = reduced.
    internal static class CapTracker
    {
        /// <summary>
        /// Compiled once at install; only called from Prefix, which is patched only after this is
        /// assigned.
        /// </summary>
        private static AccessTools.FieldRef<Player, float> _capRef;
        private static float _cap = 1f;
        /// <summary>
        /// -1 makes Current return 1 until the first read, since frameCount minus -1 is always more
        /// than 2.
        /// </summary>
        private static int _frame = -1;

        public static bool Installed { get; private set; }

        public static void Install(Harmony harmony)
        {
            try
            {
                var setMax = AccessTools.Method(typeof(Player), "UpdateTarget");
                if (setMax == null || AccessTools.Field(typeof(Player), "tempMaxHealthCap") == null)
                {
                    Plugin.Log.LogWarning("Player.UpdateTarget or Player.tempMaxHealthCap was not found; the max-health cap is not shown.");
                    return;
                }
                _capRef = AccessTools.FieldRefAccess<Player, float>("tempMaxHealthCap");
                harmony.Patch(setMax, prefix: new HarmonyMethod(typeof(CapTracker), nameof(Prefix)));
                Installed = true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"Could not hook Player.UpdateTarget; the max-health cap is not shown. {ex}");
            }
        }

        private static void Prefix(Player __instance)
        {
            // Teammates' players also run UpdateTarget; only the local player's cap is kept.
            if (__instance != Player.LocalPlayer) return;
            _cap = _capRef(__instance);
            // Stamps the read so Current can fall back to 1 once the hook stops running, for
            // example after the local player is gone.
            _frame = UnityEngine.Time.frameCount;
        }

        // 1 = full max health. The last read cap is used only while it was read within the last
        // two frames.
        public static float Current
            => Installed && UnityEngine.Time.frameCount - _frame <= 2 ? _cap : 1f;
    }
}
