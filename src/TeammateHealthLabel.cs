/*
 * Adds a health line under each teammate's name on the teammate HUD. Install patches
 * TeammateHUD.Initialize with a postfix and also runs it on HUDs already in the scene. The postfix
 * attaches or reuses one component per HUD and stores its HUD, player and name text. Each
 * LateUpdate creates the line through UnityTeammateHud when it is missing and refreshes its text,
 * size and color from Plugin.Settings. When settings turn it off, the line is removed; OnDestroy
 * removes it as well. Any error switches off only that HUD's component.
 */
using System.Reflection;
using HarmonyLib;
using MycopunkShared;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MycopunkHealthNumbers;

// Optional line under each teammate's name on the teammate HUD, added through the shared
// UnityTeammateHud helper. A postfix on TeammateHUD.Initialize attaches this component, which
// keeps the line's text, font size and color in step with the settings and the name text.
internal sealed class TeammateHealthLabel : MonoBehaviour
{
    private static readonly FieldInfo NameField = AccessTools.Field(typeof(TeammateHUD), "nameText");
    private static readonly FieldInfo PlayerField = AccessTools.Field(typeof(TeammateHUD), "player");

    /// <summary>
    /// AddText and Remove both use this key, so it must not change while lines exist.
    /// </summary>
    internal const string LineId = "solnerio.healthnumbers";

    internal const int LineOrder = 50;

    private TeammateHUD _hud;
    private Player _player;
    private TextMeshProUGUI _nameText;
    private TextMeshProUGUI _label;
    private string _shown;
    private readonly HealthText _text = new();

    public static void Install(Harmony harmony)
    {
        MethodInfo init = AccessTools.Method(typeof(TeammateHUD), "Initialize");
        // Without Initialize, the helper or the nameText field, nothing is patched. A missing
        // player field only skips the existing HUDs, so new ones still get a line.
        if (init == null || !UnityTeammateHud.Available || NameField == null)
        {
            Plugin.Log.LogWarning("TeammateHUD.Initialize or its fields not found; teammate health numbers are off.");
            return;
        }

        harmony.Patch(init, postfix: new HarmonyMethod(typeof(TeammateHealthLabel), nameof(Initialize_Postfix)));

        // Set up the HUDs that already exist.
        if (PlayerField != null)
        {
            // Includes inactive HUDs; a HUD whose player field does not hold a Player is skipped.
            foreach (TeammateHUD hud in Object.FindObjectsByType<TeammateHUD>(FindObjectsInactive.Include))
            {
                if (PlayerField.GetValue(hud) is Player p)
                {
                    Initialize_Postfix(hud, p);
                }
            }
        }
    }

    private static void Initialize_Postfix(TeammateHUD __instance, Player player)
    {
        try
        {
            // Reusing the component means a repeated Initialize on the same HUD updates it instead
            // of adding a second line.
            TeammateHealthLabel comp = __instance.GetComponent<TeammateHealthLabel>();
            if (comp == null)
            {
                comp = __instance.gameObject.AddComponent<TeammateHealthLabel>();
            }

            comp._hud = __instance;
            comp._player = player;
            comp._nameText = NameField.GetValue(__instance) as TextMeshProUGUI;
            comp._label = null; // created on the first LateUpdate
            comp._shown = null; // force a re-format
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Teammate health label could not be created: " + e);
        }
    }

    private void LateUpdate()
    {
        if (_hud == null || _nameText == null)
        {
            return;
        }

        try
        {
            Settings s = Plugin.Settings;
            if (s == null || !s.Enabled || !s.Teammates || _player == null)
            {
                // Never leave a stale line behind.
                if (_label != null)
                {
                    UnityTeammateHud.Remove(_hud, LineId);
                    _label = null;
                    _shown = null;
                }

                return;
            }

            if (_label == null)
            {
                _label = UnityTeammateHud.AddText(_hud, LineId, LineOrder);
                if (_label == null)
                {
                    Plugin.Log.LogWarning("Teammate health line could not be added; teammate health numbers are off for this HUD.");
                    enabled = false; // do not retry every frame
                    return;
                }
            }

            // A dead player with HideWhenDead gives an empty string, which blanks the line but
            // keeps it in place.
            string t = s.HideWhenDead && !_player.IsAlive
                ? ""
                : _text.Get(_player.Health, _player.MaxHealth, 1f, s.Decimals, s.Format, "");
            // Only a reference check; the value comparison below still stops a rewrite when a new
            // string has the same text.
            if (!ReferenceEquals(t, _shown))
            {
                _shown = t;
                string text = t.Length == 0 ? "" : "HP " + t;
                if (_label.text != text)
                {
                    _label.text = text;
                }
            }

            // Follows the name's size every frame: a 24-point name with a scale of 0.8 gives 19.2.
            var size = _nameText.fontSize * s.TeammateFontScale;
            if (_label.fontSize != size)
            {
                _label.fontSize = size;
            }

            Color color = s.TeammateNameColor ? _nameText.color : s.Color;
            if (_label.color != color)
            {
                _label.color = color;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Teammate health label failed and is turned off: " + e);
            // Disabling stops LateUpdate for this HUD alone; other teammates' lines keep updating.
            enabled = false;
        }
    }

    private void OnDestroy()
    {
        // Removes the line only if this component created one.
        if (_hud != null && _label != null)
        {
            UnityTeammateHud.Remove(_hud, LineId);
        }
    }
}
