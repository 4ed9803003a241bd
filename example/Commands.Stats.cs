// The start's commands for the stat dump: a key press, and an upgrade to the local player's stats.
using System;
using System.Globalization;
using System.Reflection;
using Pigeon.Movement;
using UnityEngine.InputSystem;

static partial class Program
{
    [Command("press", "press <key>")]
    static void Press(string[] args) => Keyboard.current.Press(Enum.Parse<Key>(args[0], true));

    /// <summary>Sets a stat of the local player, or of its upgradeVariables, as an upgrade does.</summary>
    [Command("upgrade", "upgrade <field> <value>")]
    static void Upgrade(string[] args)
    {
        const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        Player player = Player.LocalPlayer;
        object target = player;
        FieldInfo field = typeof(Player).GetField(args[0], fields);
        if (field == null)
        {
            target = player.upgradeVariables;
            field = target.GetType().GetField(args[0], fields) ?? throw new ArgumentException("no stat " + args[0]);
        }
        field.SetValue(target, Convert.ChangeType(args[1], field.FieldType, CultureInfo.InvariantCulture));
    }
}
