/*
 * Opens the game's SettingsMenu and checks the items the plugin adds to it. A changed item takes
 * effect on the next frame and is written to the config file. Names and descriptions follow the
 * game's language, and the colour item keeps the file's opacity when its colour is changed.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests;

public class ModsMenuTests
{
    /// <summary>
    /// The language has to be set before the menu is built and opened. The items are then flattened
    /// from all pages, in page order.
    /// </summary>
    static SettingsItem[] OpenMenu(string language)
    {
        SettingsMenu.Language = language;
        var menu = new SettingsMenu();
        menu.Open();
        return menu.Pages.SelectMany(p => p.Items).ToArray();
    }

    [Fact]
    public void TurningHealthNumbersOffInTheMenuHidesThemNextFrameAndSavesIt()
    {
        using var run = new PluginRun();
        run.Frame();
        Assert.NotNull(run.Text("Health Numbers (local)"));

        // Set takes the new value as text, here the boolean spelled "false".
        OpenMenu("en").Single(i => i.Name == "Show health numbers").Set("false");
        run.Frame();

        Assert.Null(run.Text("Health Numbers (local)"));
        // The saved section keeps the description, type and default comments around the key, not
        // only the changed value.
        Assert.Contains("[General]\n\n## Show the health numbers.\n# Setting type: Boolean\n# Default value: true\nEnabled = false\n",
            File.ReadAllText(run.CfgPath));
    }

    // Japanese has both tables; English has names only, so its descriptions are the
    // ConfigDescription's; a language with no table falls back to English.
    [Theory]
    [InlineData("ja", "体力を数値で表示", "体力を数値で表示します。", "被ダメージログ（デバッグ）")]
    [InlineData("en", "Show health numbers", "Show the health numbers.", "Damage log (debug)")]
    [InlineData("fr", "Show health numbers", "Show the health numbers.", "Damage log (debug)")]
    public void ItemsAreTheTaggedSettingsInTheGamesLanguage(string language, string firstName, string firstDescription, string lastName)
    {
        using var run = new PluginRun();
        var items = OpenMenu(language);

        // Ten tagged settings; untagged ones (Anchor, Renderer, Format, ...) are not in the menu.
        Assert.Equal(10, items.Length);
        // Value gives the setting as text, so the Enabled boolean reads "true".
        Assert.Equal((firstName, firstDescription, "true"), (items[0].Name, items[0].Description, items[0].Value()));
        Assert.Equal(lastName, items[9].Name);
        Assert.DoesNotContain(items, i => i.Name is "Anchor" or "Renderer");
    }

    [Fact]
    public void ColorItemShowsRrggbbaaAndKeepsTheFilesOpacity()
    {
        using var run = new PluginRun("[Style]\nColor = FFFFFF80\n");
        var color = OpenMenu("en").Single(i => i.Name == "Text color");
        Assert.Equal("FFFFFF80", color.Value());

        // The opacity typed here is FF, but the item keeps the file's 80. So FF0000FF becomes
        // FF000080 and the text is red at 128/255 alpha.
        color.Set("FF0000FF");
        run.Frame();

        Assert.Equal("FF000080", color.Value());
        Assert.Equal(new Color(1f, 0f, 0f, 128 / 255f), run.Text("Health Numbers (local)").color);
        Assert.Contains("\nColor = FF000080\n", File.ReadAllText(run.CfgPath));
    }
}
