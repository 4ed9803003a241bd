using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MycopunkHealthNumbers;
using Pigeon.Movement;
using TMPro;
using UnityEngine;

// The plugin keeps static state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One run of the game with the plugin: an empty scene and a fresh game folder, the game's HUD,
/// an optional .cfg, then the plugin loaded as the loader does. Dispose unloads it.
/// </summary>
sealed class PluginRun : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "healthnumbers-" + Guid.NewGuid().ToString("N"));
    public Player Player { get; }
    public Plugin Plugin { get; private set; }

    public PluginRun(string cfg = null, bool load = true)
    {
        Frames.Reset();
        BepInEx.Logging.Logger.Lines.Clear();
        Paths.GameRootPath = Root;
        Player = GameHud.LayOut();
        if (cfg != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(CfgPath, cfg);
        }
        if (load) Load();
    }

    public string CfgPath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");

    public void Load() => Plugin = Chainloader.Load<Plugin>();

    public void Frame(int count = 1) => Frames.Run(count);

    /// <summary>The visible texts with their text, on active objects.</summary>
    public TextMeshProUGUI[] Texts() => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Exclude)
        .Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)).ToArray();

    public TextMeshProUGUI Text(string name) => Texts().SingleOrDefault(t => t.name == name);

    public string[] Log => BepInEx.Logging.Logger.Lines.ToArray();

    public void Dispose()
    {
        if (Plugin != null) Chainloader.Unload(Plugin);
        Frames.Reset();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
