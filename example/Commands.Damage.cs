// The start's commands for hits on the local player and heals.
using System;
using Pigeon.Movement;
using UnityEngine;

static partial class Program
{
    /// <summary>A hit through the game's damage path; flags by name or number, source and base by object name.</summary>
    [Command("damage", "damage <amount> [flags] [source] [base]")]
    static void Damage(string[] args)
    {
        var data = new DamageData { damage = Number(args[0]), damageFlags = args.Length > 1 ? Enum.Parse<DamageFlags>(args[1], true) : DamageFlags.None };
        DamageSource source = args.Length > 2 ? new GameObject(args[2]).AddComponent<DamageSource>() : null;
        if (args.Length > 3) source.baseSource = new GameObject(args[3]).AddComponent<DamageSource>();
        Player.LocalPlayer.ApplyDamage_Owner(ref data, source);
    }

    [Command("heal", "heal <amount>")]
    static void Heal(string[] args) => Player.LocalPlayer.ApplyHeal_Owner(Number(args[0]));
}
