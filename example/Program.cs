// The start: lays out the game's HUD, loads the plugin as the loader does, then reads commands
// from standard input, one a line. "frames N" runs N frames and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MycopunkHealthNumbers;
using TMPro;
using UnityEngine;

/// <summary>
/// Marks a static method of Program as a command. Main finds it by reflection and keys it by Name,
/// and the unknown-command reply lists its Usage.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
sealed class CommandAttribute : Attribute
{
    public string Name { get; }
    public string Usage { get; }
    public CommandAttribute(string name, string usage) { Name = name; Usage = usage; }
}

static partial class Program
{
    static Plugin plugin;

    static int Main()
    {
        GameHud.LayOut();
        plugin = Chainloader.Load<Plugin>();
        // Builds the command table once. ToDictionary throws when two methods share a command
        // name, so a duplicate stops Main before any input is read.
        var commands = typeof(Program).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.GetCustomAttribute<CommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<CommandAttribute>().Name);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits on spaces and drops empty pieces, so repeated spaces never give empty
            // arguments; tabs do not separate words.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Skips blank lines and lines whose first word starts with #, so a command script can
            // hold comments.
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            if (!commands.TryGetValue(words[0], out MethodInfo command))
            {
                Console.WriteLine("unknown command; commands: quit, " + string.Join(", ", commands.Values.Select(c => c.GetCustomAttribute<CommandAttribute>().Usage)));
                continue;
            }
            // The command gets the words after its name. Invoke wraps whatever the command throws,
            // so the inner message is printed and the loop goes on; e.g. "max abc" prints the
            // parse error.
            try { command.Invoke(null, new object[] { words.Skip(1).ToArray() }); }
            catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
        }
        Chainloader.Unload(plugin);
        // Counts methods that still have a Harmony patch owner, and objects named like the
        // plugin's label, inactive ones included.
        Console.WriteLine($"plugin unloaded; methods still patched: {HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0)}, own label left: {UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include).Count(t => t.name == "Health Numbers (local)")}");
        return 0;
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal separator is a period whatever the system locale.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    [Command("frames", "frames [N]")]
    static void RunFrames(string[] args)
    {
        // Runs one frame when no count is given, then prints the screen once, after the last
        // frame.
        Frames.Run(args.Length > 0 ? int.Parse(args[0]) : 1);
        PrintScreen();
    }

    /// <summary>Each visible text with its position (screen pixels, from the top left) and colour, then the IMGUI labels.</summary>
    static void PrintScreen()
    {
        Console.WriteLine($"-- frame {Time.frameCount}");
        foreach (var text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude))
        {
            if (!text.isActiveAndEnabled || string.IsNullOrEmpty(text.text)) continue;
            Vector3 p = text.transform.position;
            // Overlay canvases already hold screen pixels. Other root canvases are projected
            // through their camera, or through Camera.main when they have none; with neither
            // camera, the position prints unconverted.
            Canvas root = text.canvas != null ? text.canvas.rootCanvas : null;
            if (root != null && root.renderMode != RenderMode.ScreenSpaceOverlay && (root.worldCamera != null ? root.worldCamera : Camera.main) is Camera cam)
                p = cam.WorldToScreenPoint(p);
            // The y is flipped to count from the top: on a screen 1080 high, a text at p.y 1000
            // prints at 80.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "text \"{0}\" at ({1:0.#}, {2:0.#}) size {3:0.##} color {4} ({5})",
                text.text, p.x, Screen.height - p.y, text.fontSize, Hex(text.color), text.name));
        }
        foreach (var label in GUI.Drawn)
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "gui \"{0}\" at ({1:0.#}, {2:0.#}) size {3:0.#}x{4:0.#} color {5}",
                label.Text, label.Rect.x, label.Rect.y, label.Rect.width, label.Rect.height, Hex(label.Color)));
    }

    /// <summary>
    /// Colours print in the config file's RRGGBBAA form, so white prints as FFFFFFFF.
    /// </summary>
    static string Hex(Color c) => TomlTypeConverter.ConvertToString(c, typeof(Color));
}
