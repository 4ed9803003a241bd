// Stand-in for the game's settings menu: the pages the player sees when opening it, each a list
// of items (a name, a description, the value as text and a setter), and the game's language.
// Not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SettingsMenu
{
    /// <summary>The game's language: "en" or "ja".</summary>
    public static string Language = "en";

    public readonly List<SettingsPage> Pages = new();

    /// <summary>The player opens the menu: its pages are built afresh (the game has none of its own here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open() => Pages.Clear();
}

public class SettingsPage
{
    public string Title;
    public readonly List<SettingsItem> Items = new();
}

public class SettingsItem
{
    public string Name;
    public string Description;
    /// <summary>The value as the menu shows it.</summary>
    public Func<string> Value;
    /// <summary>What the player's choice does.</summary>
    public Action<string> Set;
}
