/*
 * Checks the stat dump hotkey. Pressing the configured key writes one Markdown file under
 * BepInEx/HealthNumbers. It lists the local player's values next to the Player prefab's, then the
 * upgrade variables and each gear item. Without the prefab the base column is empty, and with no
 * player at all nothing is written and a warning is logged. At load, a key another plugin also
 * binds is reported.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests;

/// <summary>
/// A second plugin that binds F8 as a Key setting, so the load-time check has a clash to report.
/// </summary>
[BepInPlugin("tests.other", "Other Plugin", "1.0.0")]
public class OtherPlugin : BaseUnityPlugin
{
    void Awake()
    {
        Config.Bind("Keys", "Screenshot", Key.F8, "Takes a screenshot.");
        Config.Bind("Keys", "Unbound", Key.None, "Off.");
    }
}

public class StatDumpTests
{
    const string F8 = "[Debug]\nStatDumpKey = F8\n";

    static string Dir(PluginRun run) => Path.Combine(run.Root, "BepInEx", "HealthNumbers");

    /// <summary>Presses F8, runs the frame, and returns the dump written (null when none was).</summary>
    static string Dump(PluginRun run, Key key = Key.F8)
    {
        Keyboard.current.Press(key);
        run.Frame();
        // SingleOrDefault expects at most one stats-*.md file per press and throws if there are
        // more.
        string file = Directory.Exists(Dir(run)) ? Directory.GetFiles(Dir(run), "stats-*.md").SingleOrDefault() : null;
        string text = file != null ? File.ReadAllText(file) : null;
        // The folder is deleted so that a later Dump in the same test sees only its own file.
        if (Directory.Exists(Dir(run))) Directory.Delete(Dir(run), true);
        return text;
    }

    [Fact]
    public void TheKeyWritesBaseAndCurrentStatsAndTheGear()
    {
        using var run = new PluginRun(F8);
        run.Player.moveSpeed = 9.5f;
        run.Player.upgradeVariables.damageMultiplier = 1.25f;

        string dump = Dump(run);

        Assert.Contains("- Class: Scout", dump);
        // The columns are the field, the prefab's base value, the current value, and an asterisk
        // when the two differ.
        Assert.Contains("| `moveSpeed` | 8 | 9.5 | * |", dump);
        Assert.Contains("| `maxJumps` | 1 | 1 |  |", dump);
        Assert.Contains("| `sprintMultiplier` | 1.5 | 1.5 |  |", dump);
        Assert.Contains("## Player.upgradeVariables", dump);
        Assert.Contains("| `damageMultiplier` | 1 | 1.25 | * |", dump);
        Assert.Contains("## Gear 0: Pistol (Gun)", dump);
        // Nested gear fields are flattened with a dot, as in recoil.kick.
        Assert.Contains("| `level` | 1 |\n| `damage` | 12 |\n| `recoil.kick` | 1.5 |", dump);
        Assert.Contains("## Gear 1: Grapple (GearItem)", dump);
    }

    [Fact]
    public void WithoutThePrefabTheBaseIsEmptyAndWithoutThePlayerTooNothingIsWritten()
    {
        using var run = new PluginRun(F8);
        NetworkManager.Singleton.NetworkConfig.PlayerPrefab = null;
        // Without a prefab the base column is empty but current values are still written.
        Assert.Contains("| `moveSpeed` |  | 8 |  |", Dump(run));

        Player.LocalPlayer = null;
        Assert.Null(Dump(run));
        Assert.Contains(run.Log, l => l.StartsWith("[Warning") && l.Contains("neither the Player prefab nor the local player"));
    }

    [Fact]
    public void KeyNoneWritesNothing()
    {
        using var run = new PluginRun();
        Assert.Null(Dump(run, Key.None));
    }

    [Theory]
    [InlineData(F8, 1)]
    [InlineData("[Debug]\nStatDumpKey = None\n", 0)]
    public void AKeyAnotherPluginBindsIsReportedAtLoad(string cfg, int warnings)
    {
        using var run = new PluginRun(cfg, load: false);
        var other = Chainloader.Load<OtherPlugin>();
        try
        {
            run.Load();
            var reported = run.Log.Where(l => l.StartsWith("[Warning") && l.Contains("also bound by")).ToArray();
            Assert.Equal(warnings, reported.Length);
            if (warnings > 0) Assert.Contains("Hotkey F8 (Debug.StatDumpKey) is also bound by Other Plugin (Keys.Screenshot)", reported[0]);
        }
        finally { Chainloader.Unload(other); }
    }
}
