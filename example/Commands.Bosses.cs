// The start's commands for bosses: each kind spawned with its bar (printed: its network id), its
// health and damage taken, its removal, and the current global event.
using System;
using Unity.Netcode;

static partial class Program
{
    /// <summary>
    /// Parses the id that Spawned printed and looks it up among the spawned objects. An id that is
    /// not a number, or one no longer spawned, throws, and Main's command loop prints that as an
    /// error line.
    /// </summary>
    static EnemyBrain Boss(string id) => NetworkManager.Singleton.SpawnManager.SpawnedObjects[ulong.Parse(id)].GetComponent<EnemyBrain>();

    static void Spawned(EnemyBrain boss) => Console.WriteLine($"boss {boss.NetworkObject.NetworkObjectId}: {boss.name}");

    /// <summary>
    /// Takes health then max, both read by Number, e.g. "boss 800 1000".
    /// </summary>
    [Command("boss", "boss <health> <max>")]
    static void SpawnBoss(string[] args) => Spawned(Bosses.Spawn("Boss", Number(args[0]), Number(args[1])));

    [Command("composite", "composite <core health> <core max> <parts fraction> <total max>")]
    static void SpawnComposite(string[] args)
    {
        // The parts fraction (args[2]) is not passed to Spawn; the SetHealth call after it applies
        // the fraction along with the core health. E.g. "composite 500 1000 0.25 4000" spawns with
        // core 500 of 1000 and a total max of 4000, then sets core 500 with fraction 0.25.
        var boss = Bosses.Spawn("Composite", Number(args[0]), Number(args[1]), false, Number(args[3]));
        Bosses.SetHealth(boss, Number(args[0]), Number(args[2]));
        Spawned(boss);
    }

    /// <summary>
    /// Only the exact word killable gives true; unkillable or any other word gives false. Damage
    /// taken is 0 when it is left out.
    /// </summary>
    [Command("amalgamation", "amalgamation killable|unkillable <health> <max> [damage taken]")]
    static void SpawnAmalgamation(string[] args) =>
        Spawned(Bosses.SpawnAmalgamation(args[0] == "killable", Number(args[1]), Number(args[2]), args.Length > 3 ? Number(args[3]) : 0f));

    [Command("rhombomination", "rhombomination <health> <max>")]
    static void SpawnRhombomination(string[] args) => Spawned(Bosses.SpawnRhombomination(Number(args[0]), Number(args[1])));

    /// <summary>
    /// Without a fraction, 1 is passed.
    /// </summary>
    [Command("bosshealth", "bosshealth <id> <health> [parts fraction]")]
    static void BossHealth(string[] args) => Bosses.SetHealth(Boss(args[0]), Number(args[1]), args.Length > 2 ? Number(args[2]) : 1f);

    [Command("bossdamage", "bossdamage <id> <damage taken>")]
    static void BossDamage(string[] args) => Boss(args[0]).GetComponent<AmalgamationBehaviour>().DamageTaken = Number(args[1]);

    [Command("bossremove", "bossremove <id>")]
    static void BossRemove(string[] args) => Bosses.Remove(Boss(args[0]));

    [Command("event", "event <amalgamation cap>|none")]
    static void Event(string[] args) => Bosses.SetEvent(args[0] == "none" ? 0f : Number(args[0]));
}
