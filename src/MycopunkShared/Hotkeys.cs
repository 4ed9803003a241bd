using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.InputSystem;

namespace MycopunkShared;

// Key settings that another loaded plugin binds too.
internal static class Hotkeys
{
    // A warning for each Key setting of the plugin, other than None, that a Key setting of another
    // loaded plugin also uses.
    public static void ReportConflicts(BaseUnityPlugin plugin)
    {
        ManualLogSource log = null;
        foreach (ConfigEntryBase own in KeySettings(plugin))
            foreach (PluginInfo other in Chainloader.PluginInfos.Values)
            {
                // A plugin not loaded yet, or destroyed, has no live Instance.
                if (other.Instance == null || other.Instance == plugin) continue;
                foreach (ConfigEntryBase theirs in KeySettings(other.Instance).Where(e => Equals(e.BoxedValue, own.BoxedValue)))
                {
                    log ??= Logger.CreateLogSource(plugin.Info.Metadata.Name);
                    log.LogWarning($"Hotkey {own.BoxedValue} ({own.Definition}) is also bound by {other.Metadata.Name} ({theirs.Definition}).");
                }
            }
    }

    static IEnumerable<ConfigEntryBase> KeySettings(BaseUnityPlugin plugin) =>
        plugin.Config.Select(e => e.Value).Where(e => e.SettingType == typeof(Key) && !Equals(e.BoxedValue, Key.None));
}
