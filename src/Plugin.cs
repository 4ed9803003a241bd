/*
 * BepInEx plugin that binds the settings and installs the Harmony hooks for the cap tracker, boss
 * label, damage log and teammate labels. It also draws the local player's health as text beside
 * the HUD health bar. With the Game renderer, LateUpdate positions a copy of the game's HUD title
 * text on the HUD's root canvas; otherwise OnGUI draws with IMGUI. Both renderers take their
 * position from TryGetPlacement and their text from the cached HealthText. If the game-style path
 * throws once, it is turned off for the session and OnGUI takes over. Update ticks the boss
 * network and watches the stat dump hotkey.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace MycopunkHealthNumbers;

/// <summary>
/// The dependency attribute makes BepInEx require the shared core plugin at version 1.1.0 or later.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("doku_macaron.mycopunk.macaroncore", "1.1.0")]
[MycoMod(null, ModFlags.ClientSide)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "solnerio.mycopunk.healthnumbers";
    public const string Name = "Mycopunk Health Numbers";
    public const string Version = "0.4.4";

    /// <summary>
    /// These are static so patch classes and helpers can reach the logger, settings and boss
    /// network without a plugin reference. Awake assigns all three.
    /// </summary>
    internal static ManualLogSource Log;
    internal static Settings Settings;
    internal static BossHealthNetwork BossNetwork;

    ConfigEntry<AnchorMode> _anchor;
    ConfigEntry<RendererMode> _renderer;
    ConfigEntry<bool> _hideWithHealthBar;
    ConfigEntry<float> _offsetX;
    ConfigEntry<float> _offsetY;
    ConfigEntry<float> _screenX;
    ConfigEntry<float> _screenY;
    ConfigEntry<int> _fontSize;
    ConfigEntry<bool> _bold;
    ConfigEntry<bool> _shadow;
    ConfigEntry<Color> _shadowColor;
    ConfigEntry<Key> _statDumpKey;
    ConfigEntry<bool> _damageLog;

    Harmony _harmony;
    HealthBarLocator _locator;
    readonly HealthText _localText = new();

    // Teammate health numbers are rendered by TeammateHealthLabel (a copy of the game's HUD
    // text, on a line under the teammate's name), not here.

    TextMeshProUGUI _label;                       // game-style renderer: copy of a game HUD text on the game's own canvas
    /// <summary>
    /// Root canvas transform the label was created under. If it changes, EnsureLabel rebuilds the
    /// label.
    /// </summary>
    Transform _labelParent;
    /// <summary>
    /// Shadow state last pushed to the label. LateUpdate compares against it so SetShadow only runs
    /// when the setting changes.
    /// </summary>
    bool _labelShadow;
    Color _labelShadowColor;
    /// <summary>
    /// Set once the game-style path throws. From then on UseGameRenderer is false and OnGUI draws
    /// for the rest of the session.
    /// </summary>
    bool _gameLabelFailed;
    readonly GUIContent _content = new();
    GUIStyle _style;
    GUIStyle _shadowStyle;

    void Awake()
    {
        Log = Logger;
        Settings settings = new();
        // Entries read by other classes go on the Settings object. Position and style entries used
        // only by this class stay in fields.
        settings.EnabledEntry = Config.Bind("General", "Enabled", true, new ConfigDescription("Show the health numbers.", null, MenuText.Label("health.enabled")));
        settings.FormatEntry = Config.Bind("Display", "Format", "{0} / {1}",
            "Text to show. {0} is the current health, {1} is the max health (the capped max while capped).");
        // The range keeps HealthText's "F" + decimals format between F0 and F2.
        settings.DecimalsEntry = Config.Bind("Display", "Decimals", 1,
            new ConfigDescription("Digits after the decimal point. Values are rounded.", new AcceptableValueRange<int>(0, 2)));
        settings.CapFormatEntry = Config.Bind("Display", "CapFormat", " ({0})",
            "Appended while max health is temporarily capped (Mycologist's consumed max health, some objectives). Format then shows " +
            "the capped max as {1}, and {0} here is the original max health. Leave empty to ignore the cap. " +
            "Only for yourself: teammates' caps are not known on your machine.");
        settings.HideWhenDeadEntry = Config.Bind("Display", "HideWhenDead", true, new ConfigDescription("Hide the text while the player is dead.", null, MenuText.Label("health.dead")));
        _anchor = Config.Bind("Position", "Anchor", AnchorMode.HealthBar,
            "HealthBar: place the text to the right of the game's health bar (falls back to Screen if the bar is not found). Screen: place the text at ScreenX / ScreenY.");
        _hideWithHealthBar = Config.Bind("Position", "HideWithHealthBar", true,
            new ConfigDescription("With Anchor = HealthBar, hide the text while the game's health bar is hidden (menus, HUD off, and so on).", null, MenuText.Label("health.bar")));
        _offsetX = Config.Bind("Position", "OffsetX", 12f,
            "With Anchor = HealthBar: horizontal offset from the right end of the bar, in pixels at 1080p (scaled with the screen height).");
        _offsetY = Config.Bind("Position", "OffsetY", 0f,
            "With Anchor = HealthBar: vertical offset from the middle of the bar, in pixels at 1080p. Positive moves down.");
        _screenX = Config.Bind("Position", "ScreenX", 0.02f,
            new ConfigDescription("With Anchor = Screen (or as the fallback): left edge of the text, as a fraction of the screen width from the left.", new AcceptableValueRange<float>(0f, 1f)));
        _screenY = Config.Bind("Position", "ScreenY", 0.93f,
            new ConfigDescription("With Anchor = Screen (or as the fallback): vertical middle of the text, as a fraction of the screen height from the top.", new AcceptableValueRange<float>(0f, 1f)));
        _renderer = Config.Bind("Style", "Renderer", RendererMode.Game,
            "Game: draw with a copy of the game's own HUD text (same font, behind menus like the rest of the HUD). OnGUI: draw with Unity IMGUI on top of everything (the look of 0.1.0). Game falls back to OnGUI if the HUD text is not found.");
        _fontSize = Config.Bind("Style", "FontSize", 22,
            new ConfigDescription("Font size in pixels at 1080p (scaled with the screen height).", new AcceptableValueRange<int>(6, 200)));
        _bold = Config.Bind("Style", "Bold", true, new ConfigDescription("Use a bold font.", null, MenuText.Label("health.bold")));
        settings.ColorEntry = Config.Bind("Style", "Color", Color.white, new ConfigDescription("Text color (RRGGBBAA).", null, MenuText.Label("health.color")));
        _shadow = Config.Bind("Style", "Shadow", true,
            new ConfigDescription("Draw a drop shadow behind the text so it stays readable.", null, MenuText.Label("health.shadow")));
        _shadowColor = Config.Bind("Style", "ShadowColor", new Color(0f, 0f, 0f, 0.8f), "Shadow color (RRGGBBAA).");
        settings.TeammatesEntry = Config.Bind("Teammates", "Enabled", true,
            new ConfigDescription("Also show each teammate's health / max health on a line under their name in the teammate HUD. Needs only this mod on your side; the game already sends teammates' health to everyone.", null, MenuText.Label("health.teammates")));
        settings.TeammateOffsetXEntry = Config.Bind("Teammates", "OffsetX", 6f,
            "Not used since 0.4.0 (the teammate number is on its own line under the name now). Kept so old cfg files stay valid.");
        settings.TeammateOffsetYEntry = Config.Bind("Teammates", "OffsetY", 0f,
            "Not used since 0.4.0 (the teammate number is on its own line under the name now). Kept so old cfg files stay valid.");
        settings.TeammateFontScaleEntry = Config.Bind("Teammates", "FontScale", 0.9f,
            new ConfigDescription("Font size relative to the teammate's name.", new AcceptableValueRange<float>(0.3f, 3f)));
        settings.TeammateNameColorEntry = Config.Bind("Teammates", "UseNameColor", true,
            new ConfigDescription("Use the color of the teammate's name. Off: use Style.Color.", null, MenuText.Label("health.name_color")));
        settings.BossEntry = Config.Bind("Boss", "Enabled", true,
            new ConfigDescription("Show boss health over the health bar. Composite bosses use an approximate bar-based value; clients can request the maximum from a host with this mod.", null, MenuText.Label("health.boss")));
        Settings = settings;
        BossNetwork = new BossHealthNetwork(Log);
        _locator = new HealthBarLocator();
        _statDumpKey = Config.Bind("Debug", "StatDumpKey", Key.None,
            "Key that writes the Player prefab's base stats and your current stats to BepInEx/HealthNumbers/stats-*.md. None = off.");
        _damageLog = Config.Bind("Debug", "DamageLog", false,
            new ConfigDescription("Log every hit you take (raw damage, element, DoT, source, health lost, the one-hit guard) to the BepInEx log.", null, MenuText.Label("health.damage_log")));

        // The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only this
        // plugin's patches.
        _harmony = new Harmony(Guid);
        MycopunkShared.ModsMenu.Install(_harmony, this);
        CapTracker.Install(_harmony);
        BossHealthLabel.Install(_harmony);
        // The damage log reads the setting through a delegate on each use, so toggling DamageLog
        // needs no reinstall.
        DamageLog.Enabled = () => _damageLog.Value;
        DamageLog.Install(_harmony);
        // Only the teammate hook is guarded. If it cannot be applied, a warning is logged and the
        // rest of the mod keeps working.
        try { TeammateHealthLabel.Install(_harmony); }
        catch (Exception e) { Log.LogWarning("Teammate health numbers could not be hooked: " + e); }
        MycopunkShared.Hotkeys.ReportConflicts(this);
        Log.LogInfo(Name + " " + Version + " loaded");
    }

    void OnDestroy()
    {
        // Reverses the Awake setup. The label is a scene object, so it is destroyed explicitly.
        _harmony?.UnpatchSelf();
        BossNetwork?.Dispose();
        BossNetwork = null;
        if (_label != null)
            Destroy(_label.gameObject);
    }

    void Update()
    {
        BossNetwork?.Tick();
        var dumpKey = _statDumpKey.Value;
        var keyboard = Keyboard.current;
        // Key.None turns the dump off, and Keyboard.current is null when there is no keyboard
        // device.
        if (dumpKey == Key.None || keyboard == null) return;
        try
        {
            // A failing dump is logged and caught, so Update keeps running on later frames.
            if (keyboard[dumpKey].wasPressedThisFrame) StatDump.Write();
        }
        catch (Exception e)
        {
            Log.LogWarning($"Stat dump failed: {e}");
        }
    }

    /// <summary>Whether the game-style renderer is both selected and working.</summary>
    bool UseGameRenderer => _renderer.Value == RendererMode.Game && !_gameLabelFailed;

    /// <summary>
    /// Where the local health text goes this frame, in IMGUI screen space (top-left origin, y down).
    /// False = the text is hidden this frame.
    /// </summary>
    bool TryGetPlacement(out Player player, out float x, out float yMid)
    {
        x = yMid = 0f;
        player = Player.LocalPlayer;
        // The text is hidden when disabled, when there is no local player, or while dead with
        // HideWhenDead on.
        if (!Settings.Enabled || player == null) return false;
        if (Settings.HideWhenDead && !player.IsAlive) return false;
        // Without the check, a HealthBar anchor could leave the number floating over the
        // run-results screen at the saved position.
        if (_anchor.Value == AnchorMode.HealthBar && _hideWithHealthBar.Value
            && MycopunkShared.HudVisibility.ResultsOpen())
            return false;
        // Offsets are given in 1080p pixels. On a 1440-pixel-tall screen s is 1.333, so OffsetX 12
        // becomes 16 pixels.
        float s = Screen.height / 1080f;
        if (_anchor.Value == AnchorMode.HealthBar)
        {
            // NotFound falls through to the ScreenX/ScreenY position below. So does Hidden when
            // HideWithHealthBar is off.
            switch (_locator.TryGetScreenRect(player, out Rect r))
            {
                case HealthBarLocator.Result.Found:
                    // The text starts just right of the bar's right edge, with its vertical middle
                    // on the bar's middle.
                    x = r.xMax + _offsetX.Value * s;
                    yMid = r.center.y + _offsetY.Value * s;
                    return true;
                case HealthBarLocator.Result.Hidden when _hideWithHealthBar.Value:
                    return false;
            }
        }
        // For example, the defaults ScreenX 0.02 and ScreenY 0.93 on 1920x1080 give x 38.4 and
        // yMid 1004.4.
        x = _screenX.Value * Screen.width;
        yMid = _screenY.Value * Screen.height;
        return true;
    }

    /// <summary>
    /// CapTracker.Current is passed as the cap fraction. HealthText treats 1 or more, or an empty
    /// CapFormat, as uncapped.
    /// </summary>
    string LocalText(Player player) => _localText.Get(player.Health, player.MaxHealth, CapTracker.Current,
        Settings.Decimals, Settings.Format, Settings.CapFormat);

    void LateUpdate()
    {
        // When OnGUI is drawing, the game label is only deactivated, so switching back reuses it.
        if (!UseGameRenderer)
        {
            if (_label != null) MycopunkShared.GameHudText.SetActive(_label, false);
            return;
        }
        try
        {
            // EnsureLabel runs only after placement succeeds, so no label is created while the
            // text is hidden.
            if (!(TryGetPlacement(out Player player, out float x, out float yMid) && EnsureLabel(out Canvas root)))
            {
                if (_label != null) MycopunkShared.GameHudText.SetActive(_label, false);
                return;
            }

            MycopunkShared.GameHudText.SetText(_label, LocalText(player));
            // The canvas multiplies sizes by its scaleFactor, so the size is divided by it. For
            // example, 22 on a 2160-pixel screen with scaleFactor 2 gives 22 canvas units, which
            // render as 44 pixels. Max keeps a zero scaleFactor from dividing by zero.
            float fontSize = _fontSize.Value * (Screen.height / 1080f) / Mathf.Max(0.0001f, root.scaleFactor);
            if (_label.fontSize != fontSize) _label.fontSize = fontSize;
            FontStyles style = _bold.Value ? FontStyles.Bold : FontStyles.Normal;
            if (_label.fontStyle != style) _label.fontStyle = style;
            if (_label.color != TextColor) _label.color = TextColor;
            // Both the toggle and the color are compared, so changing either one reapplies the
            // shadow.
            if (_labelShadow != _shadow.Value || _labelShadowColor != _shadowColor.Value)
            {
                _labelShadow = _shadow.Value;
                _labelShadowColor = _shadowColor.Value;
                GameText.SetShadow(_label, _labelShadow, _labelShadowColor);
            }

            Camera cam = MycopunkShared.HudCoordinates.CameraFor(root);
            // yMid is top-down, but RectTransformUtility expects bottom-up screen pixels, so it is
            // flipped back. If the conversion fails, the label keeps its previous position.
            Vector2 screenPoint = new Vector2(x, Screen.height - yMid);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _labelParent as RectTransform, screenPoint, cam, out Vector2 local))
                _label.rectTransform.localPosition = new Vector3(local.x, local.y, 0f);
            MycopunkShared.GameHudText.SetActive(_label, true);
        }
        catch (Exception e)
        {
            // Any exception turns this path off and destroys the label, so the next OnGUI draws
            // the text instead.
            _gameLabelFailed = true;
            if (_label != null) Destroy(_label.gameObject);
            _label = null;
            Log.LogWarning("Game-style health label failed; using OnGUI instead: " + e);
        }
    }

    void OnGUI()
    {
        // IMGUI calls OnGUI several times per frame for layout and input events. Drawing only on
        // Repaint draws the text once per frame.
        if (UseGameRenderer || Event.current.type != EventType.Repaint) return;

        if (!TryGetPlacement(out Player player, out float x, out float yMid)) return;
        float scale = Screen.height / 1080f;
        EnsureStyles();

        // The pixel size is rounded and at least 1. For example, 22 on a 1440-pixel screen becomes
        // 29.
        int size = Mathf.Max(1, Mathf.RoundToInt(_fontSize.Value * scale));
        _style.fontSize = size;
        _style.fontStyle = _bold.Value ? FontStyle.Bold : FontStyle.Normal;
        _style.normal.textColor = TextColor;

        _content.text = LocalText(player);
        Vector2 dimensions = _style.CalcSize(_content);
        // Rounding puts the text on whole pixels. y is moved up by half the measured height, so
        // yMid is the text's vertical center.
        Rect rect = new Rect(Mathf.Round(x), Mathf.Round(yMid - dimensions.y / 2f), dimensions.x, dimensions.y);

        if (_shadow.Value)
        {
            _shadowStyle.fontSize = size;
            _shadowStyle.fontStyle = _style.fontStyle;
            _shadowStyle.normal.textColor = _shadowColor.Value;
            // The shadow offset scales with the screen and is at least 1 pixel: 2 at 1080p, 1 at
            // 720p (1.333 rounds down), 3 at 1440p (2.667 rounds up).
            float offset = Mathf.Max(1f, Mathf.Round(2f * scale));
            // The shadow is drawn first so the main label on the next line covers it.
            GUI.Label(new Rect(rect.x + offset, rect.y + offset, rect.width, rect.height), _content, _shadowStyle);
        }
        GUI.Label(rect, _content, _style);
    }

    void EnsureStyles()
    {
        if (_style != null) return;

        // The styles are built lazily here because GUI.skin can only be read during OnGUI.
        _style = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            wordWrap = false,
            clipping = TextClipping.Overflow,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0)
        };
        // The shadow style copies the main style's layout, so both labels measure and align the
        // same.
        _shadowStyle = new GUIStyle(_style);
    }

    static Color TextColor => Settings.Color;

    /// <summary>
    /// Copy the HUD's title text onto the root canvas it belongs to.
    /// </summary>
    bool EnsureLabel(out Canvas root)
    {
        root = null;
        // The player's title text is the template, so the copy gets the game's own font and
        // material.
        var source = PlayerLook.Instance != null ? PlayerLook.Instance.PlayerTitleText : null;
        if (source == null) return false;
        Canvas canvas = source.canvas;
        if (canvas == null) return false;
        root = canvas.rootCanvas;
        Transform parent = root.transform;
        // The label is reused while it exists under the same root. A destroyed label compares
        // equal to null and is recreated.
        if (_label != null && _labelParent == parent) return true;

        if (_label != null) Destroy(_label.gameObject);
        _labelParent = parent;
        _label = GameText.Create(source, _labelParent, "Health Numbers (local)");
        // Making the label the last sibling draws it over the root canvas's earlier children.
        _label.transform.SetAsLastSibling();
        // Setting this to the opposite of the setting makes LateUpdate see a difference and apply
        // the shadow to the new label.
        _labelShadow = !_shadow.Value;
        Log.LogInfo($"Health label: copied {source.name} onto canvas {root.name} ({root.renderMode})");
        return true;
    }
}
