/*
 * Drives the plugin frame by frame against bosses made with Bosses and checks the "Boss Health
 * Numbers" label. The tests cover its text, the object it sits under, when it goes away, and what
 * each kind of boss bar shows. Each test owns its PluginRun, disposed by using, so no boss or
 * setting carries over into the next test.
 */
using MycopunkHealthNumbers;
using Xunit;

namespace Tests;

public class BossTests
{
    /// <summary>
    /// The tests find the label by this name through run.Text, which gives null when no such text
    /// is shown.
    /// </summary>
    const string Label = "Boss Health Numbers";

    [Fact]
    public void BossBarShowsCoreHealthAndGoesWithTheBoss()
    {
        using var run = new PluginRun();
        var boss = Bosses.Spawn("Boss", 3000f, 5000f);
        run.Frame();
        Assert.Equal("3000 / 5000", run.Text(Label)?.text);
        // The label is parented under the "Boss Bar" object, so it moves and hides with the bar
        // instead of keeping a screen position of its own.
        Assert.Equal("Boss Bar", run.Text(Label).transform.parent.name);
        Bosses.SetHealth(boss, 2500f);
        run.Frame();
        Assert.Equal("2500 / 5000", run.Text(Label)?.text);
        // Once the boss is removed, one frame is enough for the label to be gone.
        Bosses.Remove(boss);
        run.Frame();
        Assert.Null(run.Text(Label));
    }

    // Composite: the bar's 0.5 x 0.8 times the host's total max, else a percentage. Amalgamation that
    // can't be killed: the event's cap (else 1000) less 250 taken; killable: its core on the total bar.
    [Theory]
    [InlineData("composite", 5000f, "~2000 / 5000")]
    [InlineData("composite", 0f, "40%")]
    [InlineData("unkillable", 2000f, "1750 / 2000")]
    [InlineData("unkillable", 0f, "750 / 1000")]
    [InlineData("killable", 0f, "8000 / 20000")]
    [InlineData("rhombomination", 0f, "1200 / 4000")]
    public void EachBarKindShowsItsNumbers(string kind, float max, string expected)
    {
        using var run = new PluginRun();
        switch (kind)
        {
            // The core's 500 of 1000 gives 0.5, and the bar ratio is set to 0.8. With a host max
            // of 5000 that is 0.4 × 5000, shown as ~2000, where the tilde marks a derived figure.
            // With max 0 the same 0.4 shows as 40%.
            case "composite": Bosses.SetHealth(Bosses.Spawn("Composite", 500f, 1000f, false, max), 500f, 0.8f); break;
            case "rhombomination": Bosses.SpawnRhombomination(1200f, 4000f); break;
            default:
                // Only the Amalgamation cases reach this branch, and only the unkillable one reads
                // the event cap.
                Bosses.SetEvent(max);
                Bosses.SpawnAmalgamation(kind == "killable", 8000f, 20000f, 250f);
                break;
        }
        run.Frame();
        Assert.Equal(expected, run.Text(Label)?.text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HiddenWithBossOffOrResultsOpen(bool results)
    {
        using var run = new PluginRun();
        Bosses.Spawn("Boss", 3000f, 5000f);
        run.Frame();
        Assert.NotNull(run.Text(Label));
        // Either trigger alone must hide the label within one frame: the results panel becoming
        // active, or the BossEntry setting turned off.
        if (results) GameHud.Results.gameObject.SetActive(true);
        else Plugin.Settings.BossEntry.Value = false;
        run.Frame();
        Assert.Null(run.Text(Label));
    }
}
