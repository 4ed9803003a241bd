/*
 * Builds a Markdown report of player stats and writes it to a timestamped file under the BepInEx
 * root. Write reads two players: the Player component on the network config's player prefab, which
 * gives the base values, and the local player, which gives the current ones. For each, it emits a
 * Player table and an upgradeVariables table side by side, then one section per gear item of the
 * local player. Both tables pick fields by walking the type's base chain within its own assembly,
 * so inherited fields come first. A missing player leaves its column blank and suppresses the
 * difference marks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace MycopunkHealthNumbers;

// Writes the simple serialized fields of Player and its upgrade variables to
// <BepInEx root>/HealthNumbers/stats-<time>.md: the base player (the NetworkConfig.PlayerPrefab)
// side by side with the local player after its upgrades. Fields that differ between base and
// current are marked. The local player's gear is listed after that.
internal static class StatDump
{
    /// <summary>
    /// Instance members of any visibility, so private serialized fields are found; static fields
    /// never appear in the tables.
    /// </summary>
    private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    public static void Write()
    {
        Player current = Player.LocalPlayer;
        Player prefab = GetPrefab();
        // Stops only when both are null; with one side present, every table still gets one filled
        // column.
        if (prefab == null && current == null)
        {
            Plugin.Log.LogWarning("Stat dump: neither the Player prefab nor the local player is available.");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("# Mycopunk player stats");
        sb.AppendLine();
        sb.AppendLine(string.Format("- Time: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
        sb.AppendLine("- Game version: " + Application.version);
        sb.AppendLine("- Class: " + (current != null ? DescribeCharacter(current) : "(no local player)"));
        sb.AppendLine("- base = Player prefab (NetworkConfig.PlayerPrefab), current = local player after upgrades. Rows marked * differ.");
        sb.AppendLine();

        AppendTable(sb, "Player", typeof(Player), prefab, current);

        // upgradeVariables is reached by reflection.
        FieldInfo upgradeField = typeof(Player).GetField("upgradeVariables", InstanceMembers);
        // GetField returns null if Player has no such field, and then the upgrade-variables table
        // is left out entirely.
        if (upgradeField != null)
        {
            // Each side is read only when its player exists; a null object makes AppendTable leave
            // that column empty.
            object baseVariables = prefab != null ? upgradeField.GetValue(prefab) : null;
            object currentVariables = current != null ? upgradeField.GetValue(current) : null;
            AppendTable(sb, "Player.upgradeVariables", upgradeField.FieldType, baseVariables, currentVariables);
        }

        if (current != null)
        {
            AppendGear(sb, current);
        }

        string dir = Path.Combine(Paths.BepInExRootPath, "HealthNumbers");
        // CreateDirectory does nothing when the folder exists, so this is only needed on the first
        // dump.
        Directory.CreateDirectory(dir);
        // The name has one-second resolution, so two dumps in the same second share a name and
        // WriteAllText replaces the earlier file.
        string file = Path.Combine(dir, string.Format("stats-{0:yyyyMMdd-HHmmss}.md", DateTime.Now));
        // AppendLine uses the platform newline, CRLF on Windows; this makes the file LF
        // throughout.
        File.WriteAllText(file, sb.ToString().Replace("\r\n", "\n"));
        Plugin.Log.LogInfo("Stat dump written to " + file);
    }

    // The NetworkConfig.PlayerPrefab instance; its serialized fields are the "base" values.
    private static Player GetPrefab()
    {
        try
        {
            // Any failure while reading the prefab is caught below, so the dump can still go ahead
            // with only the current column.
            GameObject prefab = NetworkManager.Singleton != null ? NetworkManager.Singleton.NetworkConfig?.PlayerPrefab : null;
            return prefab != null ? prefab.GetComponent<Player>() : null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Stat dump: could not read the Player prefab. " + e.Message);
            return null;
        }
    }

    private static string DescribeCharacter(Player player)
    {
        try
        {
            object character = AccessProperty(player, "Character");
            // A live Unity object gives its name, and other values fall back to ToString; a
            // missing property returns null and becomes "(unknown)".
            return character is UnityEngine.Object o && o != null ? o.name : character?.ToString() ?? "(unknown)";
        }
        catch
        {
            return "(unknown)";
        }
    }

    private static object AccessProperty(object obj, string name)
    {
        // A missing property gives null instead of an exception, but an exception thrown by the
        // getter reaches the caller.
        return obj.GetType().GetProperty(name, InstanceMembers)?.GetValue(obj);
    }

    private static void AppendTable(StringBuilder sb, string title, Type type, object baseObj, object curObj)
    {
        sb.AppendLine("## " + title);
        sb.AppendLine();
        sb.AppendLine("| Field | Base | Current | |");
        sb.AppendLine("|---|---|---|---|");
        foreach (FieldInfo field in SerializedSimpleFields(type))
        {
            string b = baseObj != null ? Format(field.GetValue(baseObj)) : "";
            string c = curObj != null ? Format(field.GetValue(curObj)) : "";
            // Differences are judged on the formatted text, so 1.000001 and 1 both print as "1"
            // and are not marked.
            string mark = baseObj != null && curObj != null && b != c ? "*" : "";
            sb.AppendLine("| `" + field.Name + "` | " + b + " | " + c + " | " + mark + " |");
        }

        sb.AppendLine();
    }

    // Lists each item of the player's Gear with its fields.
    private static void AppendGear(StringBuilder sb, Player player)
    {
        // A missing Gear property, or a value that is not enumerable, adds no gear sections.
        var gear = AccessProperty(player, "Gear") as IEnumerable;
        if (gear == null)
        {
            return;
        }

        int slot = 0;
        foreach (object g in gear)
        {
            // The index advances before empty slots are skipped, so headings keep the collection's
            // positions: if slot 1 is empty, the next heading is "Gear 2".
            int i = slot++;
            // The second test catches destroyed Unity objects, which are not C# null but compare
            // equal to null.
            if (g == null || g is UnityEngine.Object o && o == null)
            {
                continue;
            }

            string name = g is UnityEngine.Object uo ? uo.name : g.ToString();
            sb.AppendLine(string.Format("## Gear {0}: {1} ({2})", i, name, g.GetType().Name));
            sb.AppendLine();
            sb.AppendLine("| Field | Value |");
            sb.AppendLine("|---|---|");
            AppendFieldsRecursive(sb, g, g.GetType(), "", 0);
            sb.AppendLine();
        }
    }

    // Walks the fields of the game's types in declaration order, base type first, and descends
    // into the game's value-typed nested structs up to two levels deep.
    private static void AppendFieldsRecursive(StringBuilder sb, object obj, Type type, string prefix, int depth)
    {
        Assembly gameAssembly = typeof(Player).Assembly;
        var chain = new List<Type>();
        // Inserting at the front puts base types first; the walk stops at the first ancestor
        // outside the game's assembly, such as an engine base class.
        for (Type t = type; t != null && t.Assembly == gameAssembly; t = t.BaseType)
        {
            chain.Insert(0, t);
        }

        foreach (Type baseType in chain)
        {
            foreach (FieldInfo field in baseType.GetFields(InstanceMembers | BindingFlags.DeclaredOnly))
            {
                Type t = field.FieldType;
                object value;
                try
                {
                    // A field whose value can't be read is left out rather than failing the whole
                    // gear section.
                    value = field.GetValue(obj);
                }
                catch
                {
                    continue;
                }

                string name = prefix + CleanName(field.Name);
                if (IsSimple(t))
                {
                    sb.AppendLine("| `" + name + "` | " + Format(value) + " |");
                }
                else if (depth < 2 && t.IsValueType && !t.IsPrimitive && t.Assembly == gameAssembly && value != null)
                {
                    // Child fields get dotted names like "stats.range". Depth 0 recurses to 1 and
                    // 1 to 2, so names nest at most three parts deep.
                    AppendFieldsRecursive(sb, value, t, name + ".", depth + 1);
                }
            }
        }
    }

    // Strips auto-property backing-field names like "<Name>k__BackingField".
    private static string CleanName(string name)
    {
        // "<Damage>k__BackingField" has '>' at index 7, so Substring(1, 6) gives "Damage".
        return name.StartsWith("<") && name.Contains(">") ? name.Substring(1, name.IndexOf('>') - 1) : name;
    }

    // Public fields that are not [NonSerialized] and [SerializeField] ones, of simple types,
    // base type before derived.
    private static IEnumerable<FieldInfo> SerializedSimpleFields(Type type)
    {
        var chain = new List<Type>();
        // The chain is bounded by the given type's own assembly, not the game's, so it works for
        // whatever assembly declares the upgrade-variables type.
        for (Type t = type; t != null && t.Assembly == type.Assembly; t = t.BaseType)
        {
            chain.Insert(0, t);
        }

        foreach (Type baseType in chain)
        {
            foreach (FieldInfo field in baseType.GetFields(InstanceMembers | BindingFlags.DeclaredOnly))
            {
                // Follows Unity's field rule: public fields unless marked [NonSerialized], plus
                // private fields marked [SerializeField].
                bool serialized = (field.IsPublic && !field.IsNotSerialized) || field.IsDefined(typeof(UnityEngine.SerializeField), false);
                if (serialized && IsSimple(field.FieldType))
                {
                    yield return field;
                }
            }
        }
    }

    private static bool IsSimple(Type t)
    {
        // Only these types get rows; strings, arrays, references and other structs are left out.
        return t == typeof(float) || t == typeof(int) || t == typeof(bool) || t.IsEnum || t == typeof(Vector2) || t == typeof(Vector3);
    }

    private static string Format(object v)
    {
        if (v is float f)
        {
            // Invariant culture keeps '.' as the decimal separator on any locale; "0.#####" keeps
            // at most five decimals and drops trailing zeros, so 2f gives "2" and 0.25f gives
            // "0.25".
            return f.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        if (v is Vector2 v2)
        {
            return "(" + Format(v2.x) + ", " + Format(v2.y) + ")";
        }

        if (v is Vector3 v3)
        {
            return "(" + Format(v3.x) + ", " + Format(v3.y) + ", " + Format(v3.z) + ")";
        }

        // Ints, bools and enums fall through to here; a bool prints as "True" or "False".
        return v == null ? "null" : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
