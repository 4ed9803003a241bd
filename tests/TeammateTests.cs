/*
 * Checks the line the plugin adds under each teammate's name on TeammateHUD. The line shows "HP"
 * health text at 0.9 of the name's font size. It takes the name's colour or Style.Color and sits
 * directly below the name. It goes blank when the teammate is dead under HideWhenDead and is
 * removed when Teammates.Enabled is turned off. Teammates who joined before the plugin loaded also
 * get a line.
 */
using System.Linq;
using BepInEx.Configuration;
using MycopunkHealthNumbers;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class TeammateTests
{
    // The teammate's line, blank or not; null when there is none.
    static TextMeshProUGUI Line() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include)
        .SingleOrDefault(t => t.name == TeammateHealthLabel.LineId);

    [Fact]
    public void TeammateHealthShowsUnderTheNameInItsSizeAndColour()
    {
        using var run = new PluginRun();
        TeammateHUD.Join("Ann", 60f, 120f);
        run.Frame();
        TextMeshProUGUI name = run.Text("Name Text"), line = run.Text(TeammateHealthLabel.LineId);
        Assert.Equal("Ann", name.text);
        Assert.Equal("HP 60.0 / 120.0", line.text);
        // The font size is 0.9 of the name's, compared to 3 decimal places.
        Assert.Equal(name.fontSize * 0.9f, line.fontSize, 3);
        Assert.Equal(name.color, line.color);
        // Its top edge is the name's bottom edge, its left edge the name's.
        Assert.Equal(name.transform.position.y - 30f, line.transform.position.y + 15f, 3);
        Assert.Equal(name.transform.position.x, line.transform.position.x, 3);
    }

    [Fact]
    public void TeammateJoinedBeforeThePluginLoadsGetsItsLine()
    {
        using var run = new PluginRun(load: false);
        TeammateHUD.Join("Ann", 60f, 120f);
        run.Load();
        run.Frame();
        Assert.Equal("HP 60.0 / 120.0", Line()?.text);
    }

    [Fact]
    public void WithoutTheNameColourTheLineTakesStyleColor()
    {
        using var run = new PluginRun("[Teammates]\nUseNameColor = false\n[Style]\nColor = FF8000FF\n");
        TeammateHUD.Join("Ann", 60f, 120f);
        run.Frame();
        // FF8000FF is orange, with the 80 green channel equal to 128/255.
        Assert.Equal(new Color(1f, 128f / 255f, 0f, 1f), Line().color);
    }

    [Theory]
    [InlineData(true, "")]
    [InlineData(false, "HP 0.0 / 120.0")]
    public void DeadTeammateLineIsBlankWithHideWhenDead(bool hide, string shown)
    {
        using var run = new PluginRun($"[Display]\nHideWhenDead = {hide}\n");
        Player ann = TeammateHUD.Join("Ann", 60f, 120f);
        run.Frame();
        ann.Health = 0f;
        run.Frame();
        // The dead teammate's line is blanked rather than removed, so Line() still finds it with
        // empty text.
        Assert.Equal(shown, Line().text);
    }

    [Fact]
    public void TurningTeammatesOffRemovesTheLine()
    {
        using var run = new PluginRun();
        TeammateHUD.Join("Ann", 60f, 120f);
        run.Frame();
        Assert.NotNull(Line());
        ((ConfigEntry<bool>)run.Plugin.Config[new ConfigDefinition("Teammates", "Enabled")]).Value = false;
        run.Frame();
        Assert.Null(Line());
    }
}
