/*
 * Exercises the debug damage log for the local player. Hits go through Player.ApplyDamage_Owner
 * and heals through ApplyHeal_Owner, and the test reads back the log lines tagged "[damage]" or
 * "[guard]". The tests cover the lines one hit writes and the guard on death protection being used
 * and restored. They also cover blocked hits, and OnBeforeTakeDamage handlers being listed only
 * when they change. The last test checks that PatchTogether applies a group of Harmony patch
 * classes all or none.
 */
using System;
using System.Linq;
using HarmonyLib;
using MycopunkShared;
using Pigeon.Movement;
using UnityEngine;
using Xunit;

namespace Tests;

public class DamageLogTests
{
    /// <summary>
    /// Settings text that turns on Debug.DamageLog, handed to PluginRun for the run's config.
    /// </summary>
    const string On = "[Debug]\nDamageLog = true\n";

    static void Hit(Player p, float damage, DamageFlags flags = DamageFlags.None, IDamageSource source = null)
    {
        var data = new DamageData { damage = damage, damageFlags = flags };
        // The data goes in by ref, so the game's damage code may change it during the call.
        p.ApplyDamage_Owner(ref data, source);
    }

    static string[] Lines(PluginRun run) => run.Log.Where(l => l.Contains("[damage]") || l.Contains("[guard]")).ToArray();

    /// <summary>
    /// As an OnBeforeTakeDamage handler, returning true blocks the hit: health stays at 100 in the
    /// test that uses it.
    /// </summary>
    static bool Block(DamageData data) => true;

    [Fact]
    public void HitOnTheLocalPlayerIsLogged()
    {
        using var run = new PluginRun(On);
        var source = new GameObject("Spit").AddComponent<DamageSource>();
        source.baseSource = new GameObject("Spitter").AddComponent<DamageSource>();
        Hit(run.Player, 30f, DamageFlags.DamageOverTime, source);
        // Handler lines are dropped, so the count covers only the hit's own two lines: first what
        // arrived, then what changed.
        var lines = Lines(run).Where(l => !l.Contains("handlers")).ToArray();
        Assert.Equal(2, lines.Length);
        Assert.Contains("raw=30 effect=None effectAmount=0 dot=True flags=DamageOverTime source=DamageSource(Spit) base=DamageSource hp=100/100 guard=on", lines[0]);
        Assert.EndsWith("lost=30 hp 100 -> 70 guard on -> on", lines[1]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NothingIsLoggedWhenOffOrForAnotherPlayer(bool other)
    {
        using var run = new PluginRun(other ? On : null);
        var p = other ? new GameObject("Teammate").AddComponent<Player>() : run.Player;
        // The guard is cleared first so the heal visibly restores it. The game's own behaviour
        // still runs, yet nothing may be logged.
        p.hasDeathProtection = false;
        Hit(p, 10f);
        p.ApplyHeal_Owner(100f);
        Assert.True(p.hasDeathProtection);
        Assert.Empty(Lines(run));
    }

    [Fact]
    public void GuardUsedKilledAndBackOn()
    {
        using var run = new PluginRun(On);
        // The guard cuts 150 damage at 100 health to 99, leaving 1 and switching the guard off.
        // The two heals of 50 then bring health back to 100 and turn the guard on again.
        Hit(run.Player, 150f);
        run.Player.ApplyHeal_Owner(50f);
        run.Player.ApplyHeal_Owner(50f);
        // InstantKill ignores the guard, so all 100 is lost even though the guard was on before
        // the hit.
        Hit(run.Player, 150f, DamageFlags.InstantKill);
        var lines = Lines(run).Where(l => !l.Contains("handlers")).ToArray();
        Assert.EndsWith("lost=99 hp 100 -> 1 guard on -> off", lines[1]);
        Assert.EndsWith("used: the hit left 1", lines[2]);
        Assert.EndsWith("back on (health 100/100)", lines[3]);
        Assert.EndsWith("(this hit ignores the guard)", lines[4]);
        Assert.EndsWith("lost=100 hp 100 -> 0 guard on -> on", lines[5]);
        Assert.EndsWith("killed (guard was on before the hit)", lines[6]);
        Assert.Equal(7, lines.Length);
    }

    [Fact]
    public void BlockedHitAndHandlersLoggedOnlyWhenChanged()
    {
        using var run = new PluginRun(On);
        run.Player.OnBeforeTakeDamage += Block;
        Hit(run.Player, 30f);
        Hit(run.Player, 30f);
        Assert.Equal(100f, run.Player.Health);
        Assert.Equal(2, Lines(run).Count(l => l.EndsWith("no health change (blocked, mitigated or deferred) guard on -> on")));
        run.Player.OnBeforeTakeDamage -= Block;
        Hit(run.Player, 30f);
        // The handler set is logged once while Block is attached and once as "none" after it is
        // removed. The second blocked hit writes no handler line because the set did not change.
        Assert.Equal(new[] { "DamageLogTests.Block", "none" }, Lines(run).Where(l => l.Contains("handlers")).Select(l => l.Split("handlers: ")[1]));
    }

    /// <summary>
    /// HealPatch targets a method Player has, while MissingPatch names one it lacks, so patching
    /// the two together has to fail.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ApplyHeal_Owner))]
    static class HealPatch { static void Prefix() { } }

    [HarmonyPatch(typeof(Player), "NoSuchMethod")]
    static class MissingPatch { static void Prefix() { } }

    [Fact]
    public void PatchTogetherLeavesNothingPatchedWhenOneClassFails()
    {
        using var run = new PluginRun();
        var harmony = new Harmony("tests.patchtogether");
        Assert.ThrowsAny<Exception>(() => harmony.PatchTogether(typeof(HealPatch), typeof(MissingPatch)));
        Assert.Empty(harmony.GetPatchedMethods());
        // This harmony patched nothing, so the one prefix left on ApplyHeal_Owner belongs to
        // another owner and was not removed by the failed group.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.ApplyHeal_Owner))).Prefixes);
    }
}
