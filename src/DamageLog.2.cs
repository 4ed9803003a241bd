/*
 * Follows each hit on the local player through three hooks that share static fields. `ApplyPrefix`
 * stores the health before the hit in Harmony's `__state`, sets `_inDamage` and writes the first
 * log line. While `_inDamage` is set, `SetHealthPrefix` keeps the health value the game is about
 * to set. `ApplyFinalizer` then clears the flag and compares the two values. It also reports any
 * change in the guard. The heal prefix and postfix work as their own pair: one reads the guard
 * before a heal and the other reads it after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace MycopunkHealthNumbers
{
    // Records every hit the local player takes: the damage dealt, the element, periodic damage,
    // who attacked, and the health actually lost, plus the state of the one-hit guard
    // (`hasDeathProtection`). Hooks `Player.ApplyDamage_Owner`, `SetHealth_Owner` and
    // `ApplyHeal_Owner`; every callback checks the setting and the local player.
    internal static class DamageLog
    {
        /// <summary>
        /// Returns false until another delegate is assigned, so until then every prefix returns
        /// before it reads or logs anything.
        /// </summary>
        public static Func<bool> Enabled = () => false;

        // Damage flags that mark a hit as ignoring the guard.
        private const int IgnoresGuardFlags = 0x200 | 0x20;

        /// <summary>
        /// These are looked up by name on the damage argument's type. Any of them can be null; the
        /// `?.` reads then put an empty value in the log line.
        /// </summary>
        private static FieldInfo _damage, _effect, _effectAmount, _flags;
        private static FieldInfo _guard, _beforeTakeDamage;
        /// <summary>
        /// The handler list that was last logged. It starts as null, so the first hit always logs
        /// its list.
        /// </summary>
        private static string _lastHandlers;
        private static MethodInfo _isDot;

        public static void Install(Harmony harmony)
        {
            try
            {
                var apply = AccessTools.Method(typeof(Player), "ApplyDamage_Owner");
                var setHealth = AccessTools.Method(typeof(Player), "SetHealth_Owner");
                if (apply == null || setHealth == null)
                {
                    Plugin.Log.LogWarning("Player.ApplyDamage_Owner or SetHealth_Owner was not found; the damage log is off.");
                    return;
                }

                // The damage fields are read from the object passed as the first argument. If the
                // method has no parameters, the indexing throws, and the catch below turns the log
                // off.
                var ps = apply.GetParameters()[0].ParameterType;
                _damage = AccessTools.Field(ps, "damage");
                _effect = AccessTools.Field(ps, "effect");
                _effectAmount = AccessTools.Field(ps, "effectAmount");
                _flags = AccessTools.Field(ps, "damageFlags");
                _isDot = AccessTools.PropertyGetter(ps, "IsDOT");

                // A finalizer is used because Harmony runs it even when the original throws. That
                // way `_inDamage` is still cleared and no later `SetHealth_Owner` call is taken
                // for this hit.
                harmony.Patch(apply,
                              prefix: new HarmonyMethod(typeof(DamageLog), nameof(ApplyPrefix)),
                              finalizer: new HarmonyMethod(typeof(DamageLog), nameof(ApplyFinalizer)));
                harmony.Patch(setHealth, prefix: new HarmonyMethod(typeof(DamageLog), nameof(SetHealthPrefix)));

                // A null here is tolerated: `Guard` then returns false and the log lines show "?"
                // or leave out the guard part.
                _guard = AccessTools.Field(typeof(Player), "hasDeathProtection");
                _beforeTakeDamage = AccessTools.Field(typeof(Player), "OnBeforeTakeDamage");

                // Watch the heal path so the log shows when the one-hit guard comes back on.
                var heal = AccessTools.Method(typeof(Player), "ApplyHeal_Owner");
                // Both heal callbacks only compare guard states, so the heal patch is skipped when
                // the field is missing.
                if (heal != null && _guard != null)
                {
                    harmony.Patch(heal,
                                  prefix: new HarmonyMethod(typeof(DamageLog), nameof(HealPrefix)),
                                  postfix: new HarmonyMethod(typeof(DamageLog), nameof(HealPostfix)));
                }
                else
                {
                    Plugin.Log.LogWarning("Player.hasDeathProtection or ApplyHeal_Owner was not found; the damage log does not follow the one-hit guard.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Could not hook the damage path; the damage log is off. {ex}");
            }
        }

        /// <summary>
        /// `__args` holds the original's arguments as objects, and `__state` passes the health
        /// before the hit on to `ApplyFinalizer`.
        /// </summary>
        private static void ApplyPrefix(Player __instance, object[] __args, out float __state)
        {
            __state = float.NaN;   // marks "no log line pending" for the finalizer
            // Hits on a dead player are not logged. `__state` stays NaN for them, so the finalizer
            // does nothing.
            if (!Enabled() || __instance != Player.LocalPlayer || !__instance.IsAlive) return;

            __state = __instance.Health;
            _inDamage = true;
            // Cleared here so a health value captured during an earlier hit is not reported for
            // this one.
            _healthSet = false;
            _guardBefore = Guard(__instance);
            LogHandlers(__instance);

            object damage = __args[0];
            object source = __args.Length > 1 ? __args[1] : null;
            object flags = _flags?.GetValue(damage);
            // Either flag bit is enough. For example, flags 0x20 gives 0x20 & 0x220 = 0x20, which
            // is not zero, so the hit is marked.
            bool ignoresGuard = flags != null && (Convert.ToInt32(flags, CultureInfo.InvariantCulture) & IgnoresGuardFlags) != 0;
            Plugin.Log.LogInfo(
                $"[damage] t={Time.time:0.00} raw={F(_damage?.GetValue(damage))} " +
                $"effect={_effect?.GetValue(damage)} effectAmount={F(_effectAmount?.GetValue(damage))} " +
                $"dot={_isDot?.Invoke(damage, null)} flags={flags} " +
                $"source={DescribeSource(source)} hp={F(__state)}/{F(__instance.MaxHealth)} " +
                $"guard={(_guard == null ? "?" : _guardBefore ? "on" : "off")}" +
                (ignoresGuard ? " (this hit ignores the guard)" : ""));
        }

        /// <summary>
        /// A missing field reads as "off" here. The log lines check `_guard` themselves, so they
        /// can print "?" instead.
        /// </summary>
        private static bool Guard(Player p) => _guard != null && (bool)_guard.GetValue(p);

        // Lists the hit listeners once or when they change.
        private static void LogHandlers(Player p)
        {
            if (_beforeTakeDamage == null) return;
            var invocation = _beforeTakeDamage.GetValue(p) as Delegate;
            string list = "none";
            if (invocation != null)
            {
                var names = new List<string>();
                // Each subscriber is written as "DeclaringType.Method", or just the method name
                // when there is no declaring type.
                foreach (var d in invocation.GetInvocationList())
                    names.Add((d.Method.DeclaringType != null ? d.Method.DeclaringType.Name + "." : "") + d.Method.Name);
                list = string.Join(", ", names);
            }
            // Identical lists are skipped, so the line appears only on the first hit and whenever
            // a subscriber is added or removed.
            if (list == _lastHandlers) return;
            _lastHandlers = list;
            Plugin.Log.LogInfo("[damage] OnBeforeTakeDamage handlers: " + list);
        }

        /// <summary>
        /// The result is false when the log is off or this is another player. In those cases the
        /// postfix either returns early or sees no off-to-on change.
        /// </summary>
        private static void HealPrefix(Player __instance, out bool __state)
            => __state = Enabled() && __instance == Player.LocalPlayer && Guard(__instance);

        private static void HealPostfix(Player __instance, bool __state)
        {
            if (!Enabled() || __instance != Player.LocalPlayer) return;
            // Only an off-to-on change is logged; a heal that leaves the guard as it was writes
            // nothing.
            if (!__state && Guard(__instance))
                Plugin.Log.LogInfo($"[guard] t={Time.time:0.00} back on (health {F(__instance.Health)}/{F(__instance.MaxHealth)})");
        }

        /// <summary>
        /// This is the state of the hit in progress, written by `ApplyPrefix`, filled in by
        /// `SetHealthPrefix` and read by `ApplyFinalizer`.
        /// </summary>
        private static bool _inDamage;
        private static float _newHealth;
        private static bool _healthSet, _guardBefore;

        /// <summary>
        /// `__0` is the first argument, bound by position. If health is set more than once during
        /// one hit, the last value wins.
        /// </summary>
        private static void SetHealthPrefix(Player __instance, float __0)
        {
            if (!_inDamage || __instance != Player.LocalPlayer) return;
            _newHealth = __0;
            _healthSet = true;
        }

        private static void ApplyFinalizer(Player __instance, float __state)
        {
            // NaN means the prefix skipped this call, so nothing is logged and `_inDamage` is left
            // alone.
            if (float.IsNaN(__state)) return;
            _inDamage = false;

            bool guardAfter = Guard(__instance);
            string guard = _guard == null ? "" : " guard " + (_guardBefore ? "on" : "off") + " -> " + (guardAfter ? "on" : "off");
            // The loss is the stored health minus the captured value. For example, 80 before and a
            // set to 55 logs lost=25.
            if (_healthSet)
                Plugin.Log.LogInfo($"[damage]   lost={F(__state - _newHealth)} hp {F(__state)} -> {F(_newHealth)}{guard}");
            else
                Plugin.Log.LogInfo("[damage]   no health change (blocked, mitigated or deferred)" + guard);
            // The guard counts as used when it was on before the hit and off after it.
            if (_guardBefore && !guardAfter)
                Plugin.Log.LogInfo($"[guard] t={Time.time:0.00} used: the hit left {F(_healthSet ? _newHealth : __instance.Health)}");
            // A captured health of zero or less counts as a kill, whatever the guard state was.
            if (_healthSet && _newHealth <= 0f)
                Plugin.Log.LogInfo($"[guard] t={Time.time:0.00} killed (guard was {(_guardBefore ? "on" : "off")} before the hit)");
        }

        // Names the source's type, its scene object when it is a component, and the type returned by
        // its `GetBase` method when there is one.
        private static string DescribeSource(object source)
        {
            if (source == null) return "null";
            string name = source.GetType().Name;
            // `c != null` uses Unity's own null check, so a destroyed component does not lead to a
            // `gameObject` access.
            if (source is Component c && c != null) name += "(" + c.gameObject.name + ")";
            try
            {
                // Explicit interface implementations cannot be found by their plain name on the
                // class, so the interfaces are searched next. Overloads, a required argument or a
                // throwing `GetBase` all end in the empty catch, and the name is returned without
                // a base.
                var getBase = source.GetType().GetMethod("GetBase", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              ?? FindInterfaceMethod(source.GetType(), "GetBase");
                var b = getBase?.Invoke(source, null);
                // A `GetBase` that returns the source itself adds nothing, so it is left out.
                if (b != null && !ReferenceEquals(b, source)) name += " base=" + b.GetType().Name;
            }
            catch { }
            return name;
        }

        private static MethodInfo FindInterfaceMethod(Type t, string name)
        {
            foreach (var i in t.GetInterfaces())
            {
                var m = i.GetMethod(name, Type.EmptyTypes);
                if (m != null) return m;
            }
            return null;
        }

        /// <summary>
        /// Floats get up to three decimals without trailing zeros: 12.5f gives "12.5" and 3f gives
        /// "3". A null value gives an empty string.
        /// </summary>
        private static string F(object v) => v is float f ? f.ToString("0.###", CultureInfo.InvariantCulture)
                                                          : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
