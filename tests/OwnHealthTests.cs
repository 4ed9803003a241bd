/*
 * Checks how the label is built and placed. HealthText turns health, max, cap, decimals and two
 * format strings into the text. HealthBarLocator finds the bar, and the label goes just right of
 * it or to a fixed screen spot. The label is drawn with the game's text or with OnGUI, falling
 * back to OnGUI when the game's text throws. Settings are clamped on load and written back in
 * full.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using MycopunkHealthNumbers;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

// The local player's own health numbers, from load to unload: both renderers, the cap and the settings file.
public class OwnHealthTests
{
    const string Label = "Health Numbers (local)";

    static Vector3 Where(TextMeshProUGUI label) => label.transform.position;

    [Fact]
    public void GameRendererShowsHealthRightOfTheBar()
    {
        using var run = new PluginRun();
        run.Player.Health = 87.46f;
        run.Frame();
        var label = run.Text(Label);
        // By default health and max are shown to one decimal, so 87.46 reads 87.5.
        Assert.Equal("87.5 / 100.0", label.text);
        // The bar ends at x 460, its middle at y 80 (screen pixels from the bottom); OffsetX is 12.
        Assert.Equal(new Vector3(472f, 80f, 0f), Where(label));
        // The game renderer's default style is size 22, bold, with the underlay keyword on for a
        // shadow.
        Assert.Equal(22f, label.fontSize);
        Assert.Equal(FontStyles.Bold, label.fontStyle);
        Assert.True(label.fontMaterial.IsKeywordEnabled(ShaderUtilities.Keyword_Underlay));
        // Half health halves the bar's x scale; the text stays where the full bar ends.
        run.Player.Health = 50f;
        run.Frame();
        // The label stays at x 472 because the locator measures the unscaled bar, as the locator
        // test below also shows.
        Assert.Equal(472f, Where(label).x);
    }

    [Fact]
    public void ImguiRendererDrawsTextAndShadow()
    {
        using var run = new PluginRun("[Style]\nRenderer = OnGUI\n");
        run.Player.Health = 87.46f;
        run.Frame();
        // With OnGUI no TextMeshPro label exists. Each frame draws the shadow first and the text
        // second.
        Assert.Empty(run.Texts());
        var shadow = GUI.Drawn[0];
        var text = GUI.Drawn[1];
        Assert.Equal("87.5 / 100.0", text.Text);
        Assert.Equal(Color.white, text.Color);
        Assert.Equal(new Color(0f, 0f, 0f, 0.8f), shadow.Color);
        // The shadow is the same text drawn 2 px to the right, in black at 0.8 alpha.
        Assert.Equal(text.Rect.x + 2f, shadow.Rect.x);
        // Centred on the bar's middle, 1000 px from the top, 12 px right of its end.
        Assert.Equal(472f, text.Rect.x);
        // OnGUI measures y from the top, so the bar's middle at 80 px from the bottom of 1080 is
        // 1000.
        Assert.Equal(1000f, text.Rect.center.y, 0.5f);
    }

    [Fact]
    public void GameRendererFailureFallsBackToImgui()
    {
        var harmony = new Harmony("tests.fail");
        // The prefix throws, so every SetText call made by the game renderer fails.
        harmony.Patch(AccessTools.Method(typeof(MycopunkShared.GameHudText), "SetText"), prefix: new HarmonyMethod(typeof(OwnHealthTests), nameof(Throw)));
        try
        {
            using var run = new PluginRun();
            // After two frames the failure has been logged and the last OnGUI draw holds the
            // full-health text.
            run.Frame(2);
            Assert.Empty(run.Texts());
            Assert.Contains(run.Log, l => l.Contains("using OnGUI instead"));
            Assert.Equal("100.0 / 100.0", GUI.Drawn.Last().Text);
        }
        finally { harmony.UnpatchAll("tests.fail"); }
    }

    static bool Throw() => throw new System.InvalidOperationException("text failed");

    [Fact]
    public void CappedMaxShowsCappedAndOriginalMax()
    {
        using var run = new PluginRun();
        run.Player.Health = 60f;
        run.Player.tempMaxHealthCap = 0.75f;
        run.Frame();
        // A cap of 0.75 turns the max of 100 into 75, and CapFormat appends the original 100.
        Assert.Equal("60.0 / 75.0 (100.0)", run.Text(Label).text);
        // With CapFormat empty the cap is ignored.
        run.Plugin.Config.Bind("Display", "CapFormat", " ({0})").Value = "";
        run.Frame();
        Assert.Equal("60.0 / 100.0", run.Text(Label).text);
    }

    [Fact]
    public void SettingsFileIsReadClampedAndWrittenWhole()
    {
        // Decimals 5 is clamped to 2, so 87.456 reads 87.46. The colour's 80 alpha is 128/255.
        using var run = new PluginRun("[Display]\nDecimals = 5\n\n[Style]\nColor = FF000080\nFontSize = 30\n");
        run.Player.Health = 87.456f;
        run.Frame();
        var label = run.Text(Label);
        Assert.Equal("87.46 / 100.00", label.text);
        Assert.Equal(new Color(1f, 0f, 0f, 128f / 255f), label.color);
        Assert.Equal(30f, label.fontSize);
        string[] lines = File.ReadAllLines(run.CfgPath);
        Assert.Contains("Decimals = 2", lines);
        // Every entry is written, so the number of key lines in the file equals Config.Count.
        Assert.Equal(run.Plugin.Config.Count, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }

    [Fact]
    public void UnloadRemovesPatchesAndLabel()
    {
        using var run = new PluginRun();
        run.Frame();
        Assert.NotNull(run.Text(Label));
        // The plugin's patches are recognised by Plugin.Guid among the owners, and after Unload no
        // method keeps one.
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Chainloader.Unload(run.Plugin);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.Empty(run.Texts());
    }

    /// <summary>
    /// The cases in order: a cap of 1.5 is above 1, so it is ignored. "{2} {0" is malformed and
    /// falls back to "{0} / {1}". " [{3}]" falls back to " ({0})". Because the format "{0}" omits
    /// the capped max, only "50.0 (100.0)" remains.
    /// </summary>
    [Theory]
    [InlineData(87.46f, 100f, 1f, 1, "{0} / {1}", " ({0})", "87.5 / 100.0")]
    [InlineData(87.46f, 100f, 1f, 0, "{0} / {1}", " ({0})", "87 / 100")]
    [InlineData(87.46f, 100f, 1f, 2, "HP {0} of {1}", " ({0})", "HP 87.46 of 100.00")]
    [InlineData(50f, 100f, 0.75f, 1, "{0} / {1}", " ({0})", "50.0 / 75.0 (100.0)")]
    [InlineData(50f, 100f, 0.75f, 1, "{0} / {1}", "", "50.0 / 100.0")]
    [InlineData(50f, 100f, 1.5f, 1, "{0} / {1}", " ({0})", "50.0 / 100.0")]
    [InlineData(50f, 100f, 1f, 1, "{2} {0", " ({0})", "50.0 / 100.0")]
    [InlineData(50f, 100f, 0.5f, 1, "{0}", " [{3}]", "50.0 (100.0)")]
    public void HealthTextFormatsRoundsAndFallsBack(float health, float max, float cap, int decimals, string format, string capFormat, string expected) =>
        Assert.Equal(expected, new HealthText().Get(health, max, cap, decimals, format, capFormat));

    [Fact]
    public void HealthTextFoldsCapsIntoOneCacheEntry()
    {
        var text = new HealthText();
        string uncapped = text.Get(50f, 100f, 1f, 1, "{0} / {1}", " ({0})");
        // Caps of 1 and 2 both mean no cap, so the same string instance comes back. A cap of 0.5
        // makes a new string.
        Assert.Same(uncapped, text.Get(50f, 100f, 2f, 1, "{0} / {1}", " ({0})"));
        Assert.NotSame(uncapped, text.Get(50f, 100f, 0.5f, 1, "{0} / {1}", " ({0})"));
    }

    [Fact]
    public void LocatorFindsTheFullBarHidesWithItAndMissesWithoutIt()
    {
        using var run = new PluginRun();
        var locator = new HealthBarLocator();
        // Even at a quarter of its x scale, the bar is found at its full 400 px width.
        run.Player.healthbar.rectTransform.localScale = new Vector3(0.25f, 1f, 1f);
        Assert.Equal(HealthBarLocator.Result.Found, locator.TryGetScreenRect(run.Player, out Rect rect));
        // 400 x 24 from x 60, centred 80 px above the bottom: 1000 px from the top of 1080.
        Assert.Equal(Rect.MinMaxRect(60f, 988f, 460f, 1012f), rect);
        run.Player.healthbar.gameObject.SetActive(false);
        // A bar that exists but is inactive gives Hidden. With no bar at all the result is
        // NotFound.
        Assert.Equal(HealthBarLocator.Result.Hidden, locator.TryGetScreenRect(run.Player, out _));
        run.Player.healthbar = null;
        Assert.Equal(HealthBarLocator.Result.NotFound, new HealthBarLocator().TryGetScreenRect(run.Player, out _));
    }

    [Fact]
    public void PlacementFallsBackToScreenOrHides()
    {
        using var run = new PluginRun();
        // The Screen position is 2% of the width and 93% of the height from the top: x 38.4 and y
        // 75.6 from the bottom.
        Vector3 screen = new(0.02f * 1920f, 1080f - 0.93f * 1080f, 0f);
        // No bar: the Screen position.
        run.Player.healthbar = null;
        run.Frame();
        Assert.Equal(screen, Where(run.Text(Label)), new Vector3Close());
        // The results screen hides it under the HealthBar anchor.
        GameHud.Results.gameObject.SetActive(true);
        run.Frame();
        Assert.Null(run.Text(Label));
        GameHud.Results.gameObject.SetActive(false);
        // Dead with HideWhenDead.
        run.Player.Health = 0f;
        run.Frame();
        Assert.Null(run.Text(Label));
        // Turning off HideWhenDead makes a dead player show 0.0 instead of no label.
        run.Plugin.Config.Bind("Display", "HideWhenDead", true).Value = false;
        run.Frame();
        Assert.Equal("0.0 / 100.0", run.Text(Label).text);
        // Enabled off.
        run.Plugin.Config.Bind("General", "Enabled", true).Value = false;
        run.Frame();
        Assert.Null(run.Text(Label));
    }

    [Fact]
    public void HiddenBarHidesTextOrFallsBackToScreen()
    {
        using var run = new PluginRun();
        run.Player.healthbar.gameObject.SetActive(false);
        run.Frame();
        Assert.Null(run.Text(Label));
        run.Plugin.Config.Bind("Position", "HideWithHealthBar", true).Value = false;
        GameHud.Results.gameObject.SetActive(true);
        run.Frame();
        // The results screen is open, yet the label shows at the Screen x of 0.02 × 1920 = 38.4.
        // The results screen hides the label only when it is placed by the HealthBar anchor.
        Assert.Equal(38.4f, Where(run.Text(Label)).x, 0.01f);
    }

    sealed class Vector3Close : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 a, Vector3 b) => Mathf.Abs(a.x - b.x) < 0.01f && Mathf.Abs(a.y - b.y) < 0.01f && Mathf.Abs(a.z - b.z) < 0.01f;
        /// <summary>
        /// Every vector gets the same hash, so each comparison falls through to Equals and its 0.01
        /// tolerance.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
    }
}
