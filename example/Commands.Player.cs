// The start's commands for the local player and the run-results screen.
using Pigeon.Movement;

static partial class Program
{
    [Command("health", "health <value> [max]")]
    static void Health(string[] args) => SetHealth(Player.LocalPlayer, args);

    /// <summary>A player's health, and its max when given.</summary>
    static void SetHealth(Player player, string[] args)
    {
        player.Health = Number(args[0]);
        // Max changes only when a second argument is given; health is assigned first in either
        // case.
        if (args.Length > 1) player.MaxHealth = Number(args[1]);
    }

    [Command("max", "max <value>")]
    static void Max(string[] args) => Player.LocalPlayer.MaxHealth = Number(args[0]);

    [Command("cap", "cap <fraction>")]
    static void Cap(string[] args) => Player.LocalPlayer.tempMaxHealthCap = Number(args[0]);

    [Command("die", "die")]
    static void Die(string[] args) => Player.LocalPlayer.Health = 0f;

    [Command("revive", "revive")]
    static void Revive(string[] args) => Player.LocalPlayer.Health = Player.LocalPlayer.MaxHealth;

    [Command("results", "results open|close")]
    static void Results(string[] args) => GameHud.Results.gameObject.SetActive(args[0] == "open");
}
