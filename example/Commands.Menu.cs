// The start's commands for the game's settings menu and the game's language.
using System;
using System.Linq;

static partial class Program
{
    static readonly SettingsMenu settingsMenu = new();

    /// <summary>Opens the menu and prints its items; "set" sets an item (by index or name), opening the menu if need be, and prints it.</summary>
    [Command("menu", "menu [set <index|name> <value>]")]
    static void Menu(string[] args)
    {
        if (args.Length == 0 || settingsMenu.Pages.Count == 0) settingsMenu.Open();
        var items = settingsMenu.Pages.SelectMany(p => p.Items).ToList();
        if (args.Length > 0)
        {
            string which = string.Join(' ', args[1..^1]);
            int index = int.TryParse(which, out int i) ? i : items.FindIndex(item => item.Name == which);
            items[index].Set(args[^1]);
            Console.WriteLine($"item {index} \"{items[index].Name}\" = {items[index].Value()}");
            return;
        }
        foreach (var page in settingsMenu.Pages)
        {
            Console.WriteLine($"page \"{page.Title}\"");
            foreach (var item in page.Items)
                Console.WriteLine($"item {items.IndexOf(item)} \"{item.Name}\" = {item.Value()}: {item.Description}");
        }
    }

    [Command("language", "language en|ja")]
    static void Language(string[] args) => SettingsMenu.Language = args[0];
}
