/*
 * Shows the local player's health and max health as text next to the game's health bar. Awake
 * binds every setting to the BepInEx config and installs the Harmony hooks for the mods menu, cap
 * tracking, the damage log and teammate labels. Each frame, TryGetPlacement decides whether to
 * show the text and where its anchor point is: either the right end of the bar, found through
 * HealthBarLocator, or a fraction of the screen. LateUpdate draws the text through a copied
 * TextMeshPro HUD label, and OnGUI draws it with IMGUI only while that renderer is off or has
 * failed. Once the label throws, _gameLabelFailed switches to IMGUI for the rest of the session.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MycopunkShared;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MycopunkHealthNumbers
{
    [MycoMod(flags: ModFlags.SinglePlayer)]
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("renbelia.mycopunk.modkit")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInPlugin id and as the Harmony instance id, so every patch this
        /// plugin installs is grouped under this one id.
        /// </summary>
        public const string Guid = "solnerio.mycopunk.healthnumbers";
        public const string Name = "Mycopunk Health Numbers";
        public const string Version = "0.4.2";

        /// <summary>
        /// Static so that other types can reach them, for example HealthBarLocator logging through
        /// Plugin.Log. Both are assigned in Awake, so they stay null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Settings Settings;

        private ConfigEntry<AnchorMode> _anchor;
        private ConfigEntry<RendererMode> _renderer;
        private ConfigEntry<bool> _hideWithHealthBar;
        private ConfigEntry<float> _offsetX;
        private ConfigEntry<float> _offsetY;
        private ConfigEntry<float> _screenX;
        private ConfigEntry<float> _screenY;
        private ConfigEntry<int> _fontSize;
        private ConfigEntry<bool> _bold;
        private ConfigEntry<bool> _shadow;
        private ConfigEntry<Color> _shadowColor;

        private ConfigEntry<Key> _statDumpKey;
        private ConfigEntry<bool> _damageLog;

        // Settings with a menu label are runtime-settable from the in-game mods menu
        // (MycopunkShared.ModsMenu). Anchor / renderer / teammate layout (font scale,
        // offsets) stay cfg-only. Every value is read on each draw, so changes apply live.

        // Game renderer (the default): a copy of the game's own HUD text (the player
        // title text), placed on the root canvas of the HUD.
        private HealthBarLocator _locator;
        /// <summary>
        /// One HealthText instance is reused for every frame's call to Get.
        /// </summary>
        private readonly HealthText _localText = new HealthText();
        private TextMeshProUGUI _label;
        private Transform _labelParent;
        /// <summary>
        /// These hold the shadow state last pushed to the label, so GameText.SetShadow runs only
        /// when Shadow or ShadowColor changes.
        /// </summary>
        private bool _labelShadow;
        private Color _labelShadowColor;
        /// <summary>
        /// Set when the game renderer throws. Nothing here clears it, so IMGUI stays in use from
        /// then on.
        /// </summary>
        private bool _gameLabelFailed;

        // OnGUI renderer (opt-in; the 0.1.0 look): IMGUI on top of everything.
        private GUIStyle _style;
        private GUIStyle _shadowStyle;
        /// <summary>
        /// Reused across repaints; OnGUI overwrites its text before each measure and draw.
        /// </summary>
        private readonly GUIContent _content = new GUIContent();

        private void Awake()
        {
            // Log is assigned first because the locator warning further down in Awake already
            // writes to it.
            Log = Logger;
            var settings = new Settings
            {
                EnabledEntry = Config.Bind("General", "Enabled", true, new ConfigDescription("Show the health numbers.", null, MenuText.Label("health.enabled"))),
                FormatEntry = Config.Bind("Display", "Format", "{0} / {1}", "Text to show. {0} is the current health, {1} is the max health (the capped max while capped)."),
                DecimalsEntry = Config.Bind("Display", "Decimals", 1, new ConfigDescription("Digits after the decimal point. Values are rounded.", new AcceptableValueRange<int>(0, 2))),
                CapFormatEntry = Config.Bind("Display", "CapFormat", " ({0})", "Appended while max health is temporarily capped (Mycologist's consumed max health, some objectives). Format then shows the capped max as {1}, and {0} here is the original max health. Leave empty to ignore the cap. Only for yourself: teammates' caps are not known on your machine."),
                HideWhenDeadEntry = Config.Bind("Display", "HideWhenDead", true, new ConfigDescription("Hide the text while the player is dead.", null, MenuText.Label("health.dead"))),
            };

            _anchor = Config.Bind("Position", "Anchor", AnchorMode.HealthBar, "HealthBar: place the text to the right of the game's health bar (falls back to Screen if the bar is not found). Screen: place the text at ScreenX / ScreenY.");
            _hideWithHealthBar = Config.Bind("Position", "HideWithHealthBar", true, new ConfigDescription("With Anchor = HealthBar, hide the text while the game's health bar is hidden (menus, HUD off, and so on).", null, MenuText.Label("health.bar")));
            // Offsets are given in 1080p pixels and scaled by the screen height. For example,
            // OffsetX 12 on a 1440-pixel-high screen becomes 12 * 1440 / 1080 = 16 pixels.
            _offsetX = Config.Bind("Position", "OffsetX", 12f, "With Anchor = HealthBar: horizontal offset from the right end of the bar, in pixels at 1080p (scaled with the screen height).");
            _offsetY = Config.Bind("Position", "OffsetY", 0f, "With Anchor = HealthBar: vertical offset from the middle of the bar, in pixels at 1080p. Positive moves down.");
            // As an example, ScreenX 0.02 on a 1920-pixel-wide screen puts the left edge at 38.4
            // pixels. ScreenY 0.93 at 1080 pixels high puts the text's middle 1004.4 pixels from
            // the top.
            _screenX = Config.Bind("Position", "ScreenX", 0.02f, new ConfigDescription("With Anchor = Screen (or as the fallback): left edge of the text, as a fraction of the screen width from the left.", new AcceptableValueRange<float>(0f, 1f)));
            _screenY = Config.Bind("Position", "ScreenY", 0.93f, new ConfigDescription("With Anchor = Screen (or as the fallback): vertical middle of the text, as a fraction of the screen height from the top.", new AcceptableValueRange<float>(0f, 1f)));

            _renderer = Config.Bind("Style", "Renderer", RendererMode.Game, "Game: draw with a copy of the game's own HUD text (same font, behind menus like the rest of the HUD). OnGUI: draw with Unity IMGUI on top of everything (the look of 0.1.0). Game falls back to OnGUI if the HUD text is not found.");
            _fontSize = Config.Bind("Style", "FontSize", 22, new ConfigDescription("Font size in pixels at 1080p (scaled with the screen height).", new AcceptableValueRange<int>(6, 200)));
            _bold = Config.Bind("Style", "Bold", true, new ConfigDescription("Use a bold font.", null, MenuText.Label("health.bold")));
            settings.ColorEntry = Config.Bind("Style", "Color", Color.white, new ConfigDescription("Text color (RRGGBBAA).", null, MenuText.Label("health.color")));
            _shadow = Config.Bind("Style", "Shadow", true, new ConfigDescription("Draw a drop shadow behind the text so it stays readable.", null, MenuText.Label("health.shadow")));
            _shadowColor = Config.Bind("Style", "ShadowColor", new Color(0f, 0f, 0f, 0.8f), "Shadow color (RRGGBBAA).");

            // Teammates: every other player's health/max health on a line under their
            // name in the game's teammate HUD. Purely local: the game already sends each
            // player's health to everyone.
            settings.TeammatesEntry = Config.Bind("Teammates", "Enabled", true, new ConfigDescription("Also show each teammate's health / max health on a line under their name in the teammate HUD. Needs only this mod on your side; the game already sends teammates' health to everyone.", null, MenuText.Label("health.teammates")));
            settings.TeammateOffsetXEntry = Config.Bind("Teammates", "OffsetX", 6f, "Not used since 0.4.0 (the teammate number is on its own line under the name now). Kept so old cfg files stay valid.");
            settings.TeammateOffsetYEntry = Config.Bind("Teammates", "OffsetY", 0f, "Not used since 0.4.0 (the teammate number is on its own line under the name now). Kept so old cfg files stay valid.");
            settings.TeammateFontScaleEntry = Config.Bind("Teammates", "FontScale", 0.9f, new ConfigDescription("Font size relative to the teammate's name.", new AcceptableValueRange<float>(0.3f, 3f)));
            settings.TeammateNameColorEntry = Config.Bind("Teammates", "UseNameColor", true, new ConfigDescription("Use the color of the teammate's name. Off: use Style.Color.", null, MenuText.Label("health.name_color")));
            // Settings is published before any Harmony hook is installed, so anything those hooks
            // run can already read Plugin.Settings.
            Settings = settings;

            // Player.healthbar is not public, so read it by reflection (cached once).
            // Missing field -> permanent screen-anchor fallback.
            _locator = new HealthBarLocator(AccessTools.Field(typeof(Player), "healthbar"));
            if (!_locator.Available)
            {
                Log.LogWarning("Player.healthbar was not found; Anchor = HealthBar falls back to Screen.");
            }

            _statDumpKey = Config.Bind("Debug", "StatDumpKey", Key.None, "Key that writes the Player prefab's base stats and your current stats to BepInEx/HealthNumbers/stats-*.md. None = off.");
            _damageLog = Config.Bind("Debug", "DamageLog", false, new ConfigDescription("Log every hit you take (raw damage, element, DoT, source, health lost, the one-hit guard) to the BepInEx log.", null, MenuText.Label("health.damage_log")));

            // A single Harmony instance is shared by every Install call below.
            var harmony = new Harmony(Guid);
            // Settings entry in the mods menu; every setting applies live.
            ModsMenu.Install(harmony, this);
            CapTracker.Install(harmony);
            // A delegate is passed instead of a value, so the damage log reads DamageLog's current
            // config value on each check and toggling it applies at once.
            DamageLog.Enabled = () => _damageLog.Value;
            DamageLog.Install(harmony);
            // Only the teammate hook is wrapped in try. If it throws, the exception is logged and
            // Awake goes on, so the local health text still works.
            try
            {
                TeammateHealthLabel.Install(harmony);
            }
            catch (Exception e)
            {
                Log.LogWarning("Teammate health numbers could not be hooked: " + e);
            }
            Hotkeys.ReportConflicts(this);
            Log.LogInfo("Mycopunk Health Numbers " + Version + " loaded");
        }

        /// <summary>
        /// The label is parented to the game's HUD canvas and not to this plugin's object. It
        /// therefore has to be destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (_label != null)
            {
                Destroy(_label.gameObject);
            }
        }

        private void Update()
        {
            var key = _statDumpKey.Value;
            var kb = Keyboard.current;
            // Does nothing while the key is set to None or no keyboard is present.
            if (key == Key.None || kb == null)
            {
                return;
            }
            // Any exception from reading the key or writing the dump is logged instead of escaping
            // Update.
            try
            {
                if (kb[key].wasPressedThisFrame)
                {
                    StatDump.Write();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Stat dump failed: " + e);
            }
        }

        /// <summary>
        /// True only while Renderer = Game and the label has not failed. OnGUI and LateUpdate read
        /// this to take turns, so exactly one of them draws.
        /// </summary>
        private bool UseGameRenderer => _renderer.Value == RendererMode.Game && !_gameLabelFailed;

        // Shared per-frame placement (both renderers): which local player, where the
        // text anchor is, and whether to show at all. False from OnGUI = nothing to
        // draw; the Game renderer keeps its label hidden on every false return.
        private bool TryGetPlacement(out Player player, out float x, out float yMid)
        {
            // The out values are zeroed first, because every early false return must still assign
            // them.
            x = yMid = 0f;
            player = Player.LocalPlayer;
            if (!Settings.Enabled || player == null)
            {
                return false;
            }
            if (Settings.HideWhenDead && !player.IsAlive)
            {
                return false;
            }
            // Results screen: hidden there for the default anchor only; Anchor=Screen
            // and the fallback keep showing as configured.
            if (_anchor.Value == AnchorMode.HealthBar && _hideWithHealthBar.Value &&
                HudVisibility.ResultsOpen())
            {
                return false;
            }
            // The factor that turns 1080p pixel settings into current-screen pixels, for example
            // 1440 / 1080 = 1.333.
            float scale = Screen.height / 1080f;

            if (_anchor.Value == AnchorMode.HealthBar)
            {
                // When the bar is Hidden and HideWithHealthBar is off, the break leaves the switch
                // and the screen anchor is used. NotFound takes the same path.
                switch (_locator.TryGetScreenRect(player, out var barRect))
                {
                    case HealthBarLocator.Result.Hidden:
                        if (_hideWithHealthBar.Value)
                        {
                            return false;
                        }
                        break;
                    case HealthBarLocator.Result.Found:
                        // The locator's rect is in top-left-origin screen space, so x is the bar's
                        // right end plus the offset and yMid is its vertical centre. Positive
                        // OffsetY therefore moves the text down.
                        x = barRect.xMax + _offsetX.Value * scale;
                        yMid = barRect.center.y + _offsetY.Value * scale;
                        return true;
                    // NotFound: fall through to the screen anchor
                }
            }
            // Screen anchor as a fraction of the screen size. For example, 0.02 * 1920 = 38.4 and
            // 0.93 * 1080 = 1004.4.
            x = _screenX.Value * Screen.width;
            yMid = _screenY.Value * Screen.height;
            return true;
        }

        /// <summary>
        /// Adds the cap from CapTracker.Current, so the text can show the capped max with the
        /// original max appended through CapFormat.
        /// </summary>
        private string LocalText(Player player) =>
            _localText.Get(player.Health, player.MaxHealth, CapTracker.Current, Settings.Decimals, Settings.Format, Settings.CapFormat);

        // ---------------------------------------------------------------- game renderer

        private void LateUpdate()
        {
            // When IMGUI is drawing, an existing label is hidden so the text does not show twice.
            if (!UseGameRenderer)
            {
                if (_label != null)
                {
                    GameText.SetActive(_label, false);
                }
                return;
            }

            try
            {
                // Because || short-circuits, EnsureLabel runs only when placement succeeds, so no
                // label is created while the text should be hidden.
                if (!TryGetPlacement(out var player, out float x, out float yMid) || !EnsureLabel(out var root))
                {
                    if (_label != null)
                    {
                        GameText.SetActive(_label, false);
                    }
                    return;
                }

                GameText.SetText(_label, LocalText(player));

                // The size is divided by the root canvas scale factor because the label's font
                // size is in canvas units. For example, 22 * (1440 / 1080) / 1.333 gives 22 units,
                // which is about 29 screen pixels. Mathf.Max keeps a zero scale factor from
                // dividing by zero.
                float size = _fontSize.Value * (Screen.height / 1080f) / Mathf.Max(0.0001f, root.scaleFactor);
                // Properties are assigned only when they differ, so an unchanged frame leaves the
                // label untouched.
                if (_label.fontSize != size)
                {
                    _label.fontSize = size;
                }
                // Only the two styles the setting offers.
                var style = _bold.Value ? FontStyles.Bold : FontStyles.Normal;
                if (_label.fontStyle != style)
                {
                    _label.fontStyle = style;
                }
                if (_label.color != TextColor)
                {
                    _label.color = TextColor;
                }
                // On a new label, EnsureLabel inverts _labelShadow, so this branch always runs
                // once and sets the shadow.
                if (_labelShadow != _shadow.Value || _labelShadowColor != _shadowColor.Value)
                {
                    _labelShadow = _shadow.Value;
                    _labelShadowColor = _shadowColor.Value;
                    GameText.SetShadow(_label, _labelShadow, _labelShadowColor);
                }

                // Screen point (bottom-left origin) -> the label parent's local space,
                // through the root canvas camera.
                var eventCamera = root.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null
                    : (root.worldCamera != null ? root.worldCamera : Camera.main);
                // yMid counts from the top, but the conversion expects a bottom-left origin. For
                // example, at 1080 pixels high, yMid 1004.4 becomes 75.6.
                Vector2 screen = new Vector2(x, Screen.height - yMid);
                // If the point cannot be converted, the label keeps its previous position for this
                // frame.
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_labelParent, screen, eventCamera, out Vector2 local))
                {
                    _label.rectTransform.localPosition = new Vector3(local.x, local.y, 0f);
                }

                GameText.SetActive(_label, true);
            }
            catch (Exception e)
            {
                // After any failure the label is removed and the flag is set, so OnGUI draws from
                // the next repaint on.
                _gameLabelFailed = true;
                if (_label != null)
                {
                    Destroy(_label.gameObject);
                }
                _label = null;
                Log.LogWarning("Game-style health label failed; using OnGUI instead: " + e);
            }
        }

        private static Color TextColor => Settings.Color;

        /// <summary>
        /// Finds the game's player title text through PlayerLook.Instance and returns its root
        /// canvas. The label copy is created again whenever that canvas's transform is no longer
        /// the cached parent. Returns false while the title text or its canvas is missing, and the
        /// caller then hides the label.
        /// </summary>
        private bool EnsureLabel(out Canvas root)
        {
            root = null;
            var look = PlayerLook.Instance;
            var title = look != null ? look.PlayerTitleText : null;
            if (title == null)
            {
                return false;
            }
            var tCanvas = title.canvas;
            if (tCanvas == null)
            {
                return false;
            }
            root = tCanvas.rootCanvas;

            // Recreate when the game rebuilds its HUD: the old parent is gone then.
            var parent = root.transform;
            // If the label still exists under the same root transform, it is reused as is.
            if (_label != null && _labelParent == parent)
            {
                return true;
            }
            if (_label != null)
            {
                Destroy(_label.gameObject);
            }
            _labelParent = parent;
            _label = GameText.Create(title, _labelParent, "Health Numbers (local)");
            // The last sibling is drawn after the canvas's other children, so the label renders on
            // top of them.
            _label.transform.SetAsLastSibling();
            _labelShadow = !_shadow.Value; // force the shadow to match on the first frame
            Log.LogInfo("Health label: copied " + title.name + " onto canvas " + root.name + " (" + root.renderMode + ")");
            return true;
        }

        // ---------------------------------------------------------------- IMGUI renderer

        private void OnGUI()
        {
            // OnGUI runs for several event types each frame, such as layout and input. Drawing
            // only on Repaint draws the text once per frame.
            if (UseGameRenderer || Event.current.type != EventType.Repaint)
            {
                // Game renderer is the default look; IMGUI only draws its fallback case.
                return;
            }
            if (!TryGetPlacement(out var player, out float x, out float yMid))
            {
                return;
            }

            float scale = Screen.height / 1080f;
            EnsureStyles();
            // The font size is rounded to whole pixels and is at least 1. For example, FontSize 22
            // on a 720-pixel-high screen gives 14.67, which rounds to 15.
            int size = Mathf.Max(1, Mathf.RoundToInt(_fontSize.Value * scale));
            _style.fontSize = size;
            _style.fontStyle = _bold.Value ? FontStyle.Bold : FontStyle.Normal;
            _style.normal.textColor = TextColor;

            _content.text = LocalText(player);
            var textSize = _style.CalcSize(_content);
            // The rect is vertically centred on yMid by subtracting half the measured height.
            // Rounding snaps the text to whole pixels.
            var rect = new Rect(
                Mathf.Round(x),
                Mathf.Round(yMid - textSize.y / 2f),
                textSize.x,
                textSize.y);

            // The shadow is drawn first, so the main label painted afterwards sits on top of it.
            if (_shadow.Value)
            {
                _shadowStyle.fontSize = size;
                _shadowStyle.fontStyle = _style.fontStyle;
                _shadowStyle.normal.textColor = _shadowColor.Value;
                // The shadow offset is 2 pixels at 1080p, scaled, rounded and at least 1. For
                // example, at 720 pixels high, 1.33 rounds to 1.
                float off = Mathf.Max(1f, Mathf.Round(2f * scale));
                GUI.Label(new Rect(rect.x + off, rect.y + off, rect.width, rect.height), _content, _shadowStyle);
            }
            GUI.Label(rect, _content, _style);
        }

        /// <summary>
        /// Built lazily, on the first repaint that draws, because GUI.skin can only be used inside
        /// OnGUI.
        /// </summary>
        private void EnsureStyles()
        {
            if (_style != null)
            {
                return;
            }
            // Start from the active skin's label.
            _style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
            // A separate copy, so setting the shadow's color does not change the main style.
            _shadowStyle = new GUIStyle(_style);
        }
    }

    /// <summary>
    /// Screen rect of the game's local-player health bar, via reflection (Player.healthbar
    /// is not public). Cached per local player; a missing field, a not-found bar or a
    /// destroyed cached reference just makes the caller fall back for that frame.
    /// </summary>
    internal sealed class HealthBarLocator
    {
        /// <summary>
        /// NotFound sends the caller to the screen anchor. Hidden lets the caller choose between
        /// hiding and falling back. Found means the out rect is filled in.
        /// </summary>
        public enum Result { NotFound, Hidden, Found }

        private readonly FieldInfo _field;
        /// <summary>
        /// _player is the player the cached bar belongs to. _found records whether the last resolve
        /// got as far as a canvas.
        /// </summary>
        private Player _player;
        private RectTransform _bar;
        private Canvas _canvas;
        private bool _found;
        /// <summary>
        /// Reused corner buffer, filled again on every Found call.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        public HealthBarLocator(FieldInfo field)
        {
            _field = field;
        }

        public bool Available => _field != null;

        /// <summary>Found: the bar's bounds in OnGUI screen space. Hidden: the bar exists
        /// but is not rendered right now (let the caller decide). NotFound: use the fallback.</summary>
        public Result TryGetScreenRect(Player player, out Rect screenRect)
        {
            screenRect = new Rect();
            if (_field == null)
            {
                return Result.NotFound;
            }

            // Re-resolve for a new player or when the cached objects were destroyed.
            bool dead = _found && (_bar == null || _canvas == null);
            // ReferenceEquals compares object identity and bypasses Unity's overloaded ==, so a
            // different player instance is always detected.
            if (!ReferenceEquals(player, _player) || dead)
            {
                _found = false;
                _player = player;
                _bar = null;
                _canvas = null;
                // The as cast gives null when the field holds something other than a Component.
                var raw = _field.GetValue(player) as Component;
                if (raw != null)
                {
                    _bar = raw.transform as RectTransform;
                    if (_bar != null)
                    {
                        // The true argument includes inactive parents, so a bar that is currently
                        // hidden still resolves its canvas.
                        _canvas = _bar.GetComponentInParent<Canvas>(true);
                    }
                }
                _found = _canvas != null;
                if (_found)
                {
                    Plugin.Log.LogInfo("Health bar: " + _bar.name + ", canvas " + _canvas.rootCanvas.name
                        + " (" + _canvas.rootCanvas.renderMode + "), rect " + _bar.rect);
                }
                else
                {
                    Plugin.Log.LogInfo("Health bar not found for the local player; using the Screen position.");
                }
            }

            if (_bar == null || _canvas == null)
            {
                return Result.NotFound; // re-resolve next frame
            }
            // The bar exists but is not rendered, for example while the HUD or a menu hides it.
            if (!_bar.gameObject.activeInHierarchy || !_canvas.isActiveAndEnabled)
            {
                return Result.Hidden;
            }

            var root = _canvas.rootCanvas;
            Camera eventCamera = null;
            // On a screen-space overlay canvas, world positions are already screen pixels, so no
            // camera is needed. The other modes need one, and without it the result is NotFound.
            if (root.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                eventCamera = root.worldCamera != null ? root.worldCamera : Camera.main;
                if (eventCamera == null)
                {
                    return Result.NotFound;
                }
            }

            // Corners of the bar's rect through its local transform with the x scale
            // left at 1, then through the parent's world matrix.
            var parent = _bar.parent;
            var s = _bar.localScale;
            // With the x scale fixed at 1, the rect spans the bar's full width and not its current
            // x scale. For example, a 300-unit rect with localScale.x 0.4 still spans 300 units,
            // not 120.
            Matrix4x4 local = Matrix4x4.TRS(_bar.localPosition, _bar.localRotation, new Vector3(1f, s.y, s.z));
            // When there is no parent, the local matrix already maps into world space.
            Matrix4x4 m = parent != null ? parent.localToWorldMatrix * local : local;

            var r = _bar.rect;
            _corners[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            _corners[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            _corners[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            _corners[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));

            // Taking the bounding box of all four corners still gives a valid screen rect when the
            // bar is rotated.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // For an overlay canvas the world point is used directly as the screen point.
                var sp = eventCamera == null ? _corners[i] : eventCamera.WorldToScreenPoint(_corners[i]);
                // A negative depth means the corner is behind the camera, so its projected
                // position cannot be used.
                if (eventCamera != null && sp.z < 0f)
                {
                    return Result.Hidden; // behind the camera
                }
                minX = Mathf.Min(minX, sp.x);
                maxX = Mathf.Max(maxX, sp.x);
                minY = Mathf.Min(minY, sp.y);
                maxY = Mathf.Max(maxY, sp.y);
            }
            // Screen.height - y flips Unity's bottom-left space to the top-left one
            screenRect = Rect.MinMaxRect(minX, Screen.height - maxY, maxX, Screen.height - minY);
            return Result.Found;
        }
    }
}
