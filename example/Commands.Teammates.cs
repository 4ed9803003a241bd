// The start's commands for teammates: one joins with a name and health, then its health changes,
// it dies or is revived.
using System.Linq;
using Pigeon.Movement;
using UnityEngine;

static partial class Program
{
    static Player Teammate(string name) => Object.FindObjectsByType<Player>(FindObjectsInactive.Include)
        .Single(p => p != Player.LocalPlayer && p.name == name);

    [Command("teammate", "teammate <name> <health> <max>")]
    static void AddTeammate(string[] args) => TeammateHUD.Join(args[0], Number(args[1]), Number(args[2]));

    [Command("teammate-health", "teammate-health <name> <value> [max]")]
    static void TeammateHealth(string[] args) => SetHealth(Teammate(args[0]), args[1..]);

    [Command("teammate-die", "teammate-die <name>")]
    static void TeammateDie(string[] args) => Teammate(args[0]).Health = 0f;

    [Command("teammate-revive", "teammate-revive <name>")]
    static void TeammateRevive(string[] args) { Player p = Teammate(args[0]); p.Health = p.MaxHealth; }
}
