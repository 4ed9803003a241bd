/*
 * Logs how the local player's damage path treats each hit while Enabled returns true. The
 * ApplyDamage_Owner prefix records health, guard state and hit details, and opens a window in
 * which the SetHealth_Owner prefix captures the health being set. The finalizer closes that window
 * and logs the health lost, any guard change and any death. A separate heal patch logs when the
 * guard comes back on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using static MycopunkShared.ModSetup;

namespace MycopunkHealthNumbers;

// What Player.ApplyDamage_Owner does with a hit: the health it cost and the death protection state,
// written to the log when the debug log is on.
internal static class DamageLog
{
    /// <summary>
    /// Returns false until replaced, so all logging is off by default.
    /// </summary>
    public static Func<bool> Enabled = () => false;

    public static void Install(Harmony harmony)
    {
        try { harmony.PatchTogether(typeof(ApplyDamagePatch), typeof(SetHealthPatch), typeof(HealPatch)); }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not hook the damage path; the damage log is off. {e}"); }
    }

    // The player's death protection, logged as the guard.
    private static bool Guard(Pigeon.Movement.Player p) => p.hasDeathProtection;

    /// <summary>
    /// The last handler list logged; an identical list is not logged again.
    /// </summary>
    private static string _lastHandlers;

    // The handlers on OnBeforeTakeDamage, logged when they change.
    private static readonly FieldInfo BeforeTakeDamage = AccessTools.Field(typeof(Pigeon.Movement.Player), "OnBeforeTakeDamage");

    /// <summary>
    /// Reads the event's backing delegate by reflection and names each subscriber as Type.Method.
    /// If the field is not found, nothing is logged.
    /// </summary>
    private static void LogHandlers(Pigeon.Movement.Player p)
    {
        if (BeforeTakeDamage == null) return;
        var del = BeforeTakeDamage.GetValue(p) as Delegate;
        var handlers = "none";
        if (del != null)
        {
            var names = new List<string>();
            foreach (var d in del.GetInvocationList())
                names.Add((d.Method.DeclaringType != null ? d.Method.DeclaringType.Name + "." : "") + d.Method.Name);
            handlers = string.Join(", ", names);
        }
        if (handlers == _lastHandlers) return;
        _lastHandlers = handlers;
        Plugin.Log.LogInfo($"[damage] OnBeforeTakeDamage handlers: {handlers}");
    }

    /// <summary>
    /// Builds the type name, plus the GameObject name when the source is a live Component, plus the
    /// base source's type when it differs. An exception from GetBase just leaves the base out.
    /// </summary>
    private static string DescribeSource(IDamageSource source)
    {
        if (source == null) return "null";
        var s = source.GetType().Name;
        if (source is UnityEngine.Component c && c != null) s += "(" + c.gameObject.name + ")";
        try
        {
            var b = source.GetBase();
            if (b != null && !ReferenceEquals(b, source)) s += " base=" + b.GetType().Name;
        }
        catch
        {
        }
        return s;
    }

    /// <summary>
    /// Mask tested against the hit's damage flags; any shared bit marks the hit as ignoring the
    /// guard.
    /// </summary>
    private const int IgnoresGuardFlags = 0x220;
    /// <summary>
    /// True between the damage prefix and its finalizer; SetHealthPatch only records inside that
    /// window.
    /// </summary>
    private static bool _inDamage;
    private static float _newHealth;
    private static bool _healthSet, _guardBefore;

    /// <summary>
    /// Floats print with up to three decimals, so 12.34567 prints as 12.346; other values use the
    /// invariant culture.
    /// </summary>
    private static string F(object v) => v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);

    [HarmonyPatch(typeof(Pigeon.Movement.Player), "ApplyDamage_Owner")]
    private static class ApplyDamagePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Pigeon.Movement.Player __instance, ref DamageData data, IDamageSource source, out float __state)
        {
            // NaN marks a hit that is not logged (logging off, another player, or a player already
            // dead), and the finalizer then does nothing.
            __state = float.NaN;
            if (!Enabled() || !ReferenceEquals(__instance, Pigeon.Movement.Player.LocalPlayer) || !__instance.IsAlive) return;
            __state = __instance.Health;
            _inDamage = true;
            _healthSet = false;
            _guardBefore = Guard(__instance);
            LogHandlers(__instance);
            // Whether the hit ignores the guard is read from its damage flags.
            var flags = data.damageFlags;
            bool ignores = ((int)flags & IgnoresGuardFlags) != 0;
            Plugin.Log.LogInfo($"[damage] t={UnityEngine.Time.time:0.00} raw={F(data.damage)} " +
                $"effect={data.effect} effectAmount={F(data.effectAmount)} " +
                $"dot={data.IsDOT} flags={flags} " +
                $"source={DescribeSource(source)} " +
                $"hp={F(__state)}/{F(__instance.MaxHealth)} guard={(_guardBefore ? "on" : "off")}" +
                (ignores ? " (this hit ignores the guard)" : ""));
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so _inDamage is reset for every
        /// tracked hit.
        /// </summary>
        [HarmonyFinalizer]
        private static void Finalizer(Pigeon.Movement.Player __instance, float __state)
        {
            if (float.IsNaN(__state)) return;
            _inDamage = false;
            bool guardAfter = Guard(__instance);
            // For example, health 100 set to 60 during the hit logs lost=40 and hp 100 -> 60,
            // followed by the guard change.
            string guard = " guard " + (_guardBefore ? "on" : "off") + " -> " + (guardAfter ? "on" : "off");
            // Whether this hit's damage was deducted, and the health it left.
            if (_healthSet)
                Plugin.Log.LogInfo($"[damage]   lost={F(__state - _newHealth)} " +
                    $"hp {F(__state)} -> {F(_newHealth)}" + guard);
            else
                Plugin.Log.LogInfo("[damage]   no health change (blocked, mitigated or deferred)" + guard);

            // The guard was used up by this hit, or the hit killed.
            if (_guardBefore && !guardAfter)
                Plugin.Log.LogInfo($"[guard] t={UnityEngine.Time.time:0.00} used: the hit left {F(_healthSet ? _newHealth : __instance.Health)}");
            // A death is logged only when a health value set during the hit is 0 or below.
            if (_healthSet && _newHealth <= 0f)
                Plugin.Log.LogInfo($"[guard] t={UnityEngine.Time.time:0.00} killed (guard was {(_guardBefore ? "on" : "off")} before the hit)");
        }
    }

    [HarmonyPatch(typeof(Pigeon.Movement.Player), "SetHealth_Owner")]
    private static class SetHealthPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Pigeon.Movement.Player __instance, float value)
        {
            // Only sets during a tracked hit on the local player are captured; if there are
            // several, the last one wins.
            if (_inDamage && ReferenceEquals(__instance, Pigeon.Movement.Player.LocalPlayer))
            {
                _newHealth = value;
                _healthSet = true;
            }
        }
    }

    [HarmonyPatch(typeof(Pigeon.Movement.Player), "ApplyHeal_Owner")]
    private static class HealPatch
    {
        /// <summary>
        /// Records whether the guard was on before the heal; the value is false when logging is off
        /// or the player is not the local one.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Pigeon.Movement.Player __instance, out bool __state)
            => __state = Enabled() && ReferenceEquals(__instance, Pigeon.Movement.Player.LocalPlayer) && Guard(__instance);

        [HarmonyPostfix]
        private static void Postfix(Pigeon.Movement.Player __instance, bool __state)
        {
            if (!Enabled() || !ReferenceEquals(__instance, Pigeon.Movement.Player.LocalPlayer)) return;
            // Logs only a change of the guard from off to on across the heal.
            if (!__state && Guard(__instance))
                Plugin.Log.LogInfo($"[guard] t={UnityEngine.Time.time:0.00} back on (health {F(__instance.Health)}/{F(__instance.MaxHealth)})");
        }
    }
}
