/*
 * Puts a numeric health readout over boss health bars. Harmony postfixes on the two bar types'
 * Update add one BossHealthLabel component to each bar object. Its LateUpdate reads the boss's
 * health every frame from one of several sources: core health, amalgamation damage, host-synced
 * totals, or the bar's own fill as a percentage. It then writes that value into a label it creates
 * beside the bar. The label is rebuilt when the bar's parent changes, and hidden when the setting
 * is off, results are open or no valid value is found.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MycopunkHealthNumbers;

// Boss health numbers drawn over the game's boss bar. The bar and its colours stay the game's.
internal sealed class BossHealthLabel : MonoBehaviour
{
    /// <summary>
    /// Health formatter, one per label component.
    /// </summary>
    private readonly HealthText _text = new();
    private TextMeshProUGUI _label;
    private RectTransform _parent;
    /// <summary>
    /// The last string returned for an approximate value and its "~"-prefixed copy, so the prefix
    /// is only concatenated when the formatted text changes.
    /// </summary>
    private string _lastApproxSource, _lastApproxText;
    /// <summary>
    /// Set after the first exception in Refresh; from then on the label stays off for the rest of
    /// this component's life.
    /// </summary>
    private bool _failed;

    [HarmonyPatch(typeof(BossHealthbar), "Update")]
    private static class BossBarPatch
    {
        [HarmonyPostfix]
        private static void Postfix(BossHealthbar __instance) => Attach(__instance);
    }

    [HarmonyPatch(typeof(RhombominationHealthbar), "Update")]
    private static class RhomboBarPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RhombominationHealthbar __instance) => Attach(__instance);
    }

    /// <summary>
    /// Each bar type is patched separately, so a failure on one bar type does not stop the other
    /// from being patched.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        Install(harmony, typeof(BossBarPatch), typeof(BossHealthbar));
        Install(harmony, typeof(RhomboBarPatch), typeof(RhombominationHealthbar));
    }

    private static void Install(Harmony harmony, Type patch, Type type)
    {
        try { harmony.CreateClassProcessor(patch).Patch(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Boss health unavailable for {type.Name}: {e.Message}"); }
    }

    /// <summary>
    /// Runs after every bar Update; the GetComponent check keeps it to a single label component per
    /// bar object.
    /// </summary>
    private static void Attach(MonoBehaviour bar)
    {
        if (bar != null && bar.GetComponent<BossHealthLabel>() == null)
            bar.gameObject.AddComponent<BossHealthLabel>();
    }

    /// <summary>
    /// LateUpdate runs after the bar's own Update in the same frame, so the bar's fill for this
    /// frame is already set.
    /// </summary>
    private void LateUpdate()
    {
        if (_failed) return;
        try { Refresh(); }
        catch (Exception e) { _failed = true; if (_label != null) _label.gameObject.SetActive(false);
            Plugin.Log.LogWarning($"Boss health label disabled: {e.Message}"); }
    }

    private void Refresh()
    {
        var s = Plugin.Settings;
        if (s == null || !s.Enabled || !s.Boss || MycopunkShared.HudVisibility.ResultsOpen())
        {
            Hide();
            return;
        }

        Graphic bar = null;
        TextMeshProUGUI title = null;
        float rawHealth = 0f, rawMax = 0f;
        bool approximate = false;
        bool useHealthPercent = false;

        var bossBar = GetComponent<BossHealthbar>();
        if (bossBar != null)
        {
            var boss = bossBar.target;
            if (boss == null) { Hide(); return; }
            bar = bossBar.healthbar;
            title = bossBar.nameText;

            // Killable amalgamations read their total bar. Otherwise health is the event's
            // per-instance max minus the damage taken, floored at 0: a max of 1000 with 250 taken
            // gives 750.
            if (bossBar is AmalgamationHealthbar amalgamation)
            {
                if (amalgamation.canBeKilled) { bar = amalgamation.totalHealthbar; }
                else
                {
                    var am = boss.GetComponent<AmalgamationBehaviour>();
                    if (am == null) { Hide(); return; }
                    var gameEvent = Global.Instance != null ? Global.Instance.CurrentGlobalEvent as AmalgamationGlobalEvent : null;
                    rawMax = gameEvent != null ? gameEvent.CurrentMaxInstanceDamage : 1000f;
                    rawHealth = Mathf.Max(0f, rawMax - am.DamageTaken);
                }
            }

            // Only reached when the amalgamation branch set no value.
            if (rawMax <= 0f)
            {
                var core = boss.Core;
                if (core == null) { Hide(); return; }
                // When the bar shows more than core health, its fill is taken as the ratio: the
                // horizontal scale clamped to 0..1. The host multiplies that ratio by
                // totalMaxHealth. A client instead uses the host's max and ratio whenever
                // BossNetwork has a fresh answer.
                if (boss.EnemyClass != null && !boss.EnemyClass.config.onlyUseCoreHealthForHealthbar && bar != null)
                {
                    var ratio = Mathf.Clamp01(bar.rectTransform.localScale.x);
                    float networkMax = boss.IsServer ? boss.totalMaxHealth : 0f;
                    if (!boss.IsServer && Plugin.BossNetwork != null &&
                        Plugin.BossNetwork.TryGet(boss, out float max, out float syncedRatio))
                    {
                        networkMax = max;
                        ratio = syncedRatio;
                    }

                    // With a usable max the value is marked approximate and shown with "~": a
                    // ratio of 0.4 of 5000 gives 2000. Otherwise the max becomes 100 and the ratio
                    // a percentage, so 0.4 gives 40.
                    if (networkMax > 0f && !float.IsNaN(networkMax) && !float.IsInfinity(networkMax))
                    {
                        rawMax = networkMax;
                        rawHealth = ratio * rawMax;
                        approximate = true;
                    }
                    else
                    {
                        rawMax = 100f;
                        rawHealth = ratio * rawMax;
                        useHealthPercent = true;
                    }
                }
                else { rawHealth = core.Health; rawMax = core.MaxHealth; }
            }
        }
        else
        {
            var rhombominationBar = GetComponent<RhombominationHealthbar>();
            if (rhombominationBar == null) { Hide(); return; }
            var source = rhombominationBar.source;
            var core = source != null ? source.Core : null;
            if (core == null) { Hide(); return; }
            bar = rhombominationBar.healthbar;
            rawHealth = core.Health;
            rawMax = core.MaxHealth;
        }

        // Rejects an inactive bar, a bar without a RectTransform parent, and zero, NaN or infinite
        // values before anything is drawn.
        if (bar == null || !bar.isActiveAndEnabled || bar.rectTransform.parent is not RectTransform parent ||
            rawMax <= 0f || float.IsNaN(rawHealth) || float.IsNaN(rawMax) ||
            float.IsInfinity(rawHealth) || float.IsInfinity(rawMax))
        { Hide(); return; }

        // The label is a sibling of the bar under the same parent, so a new parent means
        // destroying it and creating it again.
        if (_label == null || _parent != parent)
        {
            if (_label != null) Destroy(_label.gameObject);
            // Without the bar's name text, the player's title text serves as the style template.
            // With neither, nothing is drawn this frame and creation is tried again next frame.
            if (title == null && Pigeon.Movement.PlayerLook.Instance != null)
                title = Pigeon.Movement.PlayerLook.Instance.PlayerTitleText;
            if (title == null) return;
            _parent = parent;
            _label = GameText.Create(title, parent, "Boss Health Numbers");
            _label.alignment = TextAlignmentOptions.Center;
            _label.fontSize = 16f;
            _label.fontStyle = FontStyles.Bold;
            _label.color = Color.white;
            _label.maxVisibleCharacters = int.MaxValue;
            var rt = _label.rectTransform;
            // Stretches across the parent horizontally, centred vertically and 24 units tall,
            // replacing the left-pivot layout that GameText.Create sets.
            rt.anchorMin = new Vector2(0f, 0.5f); rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f); rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(0f, 24f);
            _label.transform.SetAsLastSibling();  // above the bar
            GameText.SetShadow(_label, true, new Color(0f, 0f, 0f, 0.9f));
        }

        // Percent mode fills only {0}; the other mode shows health over max.
        var text = _text.Get(rawHealth, rawMax, 1f, 0, useHealthPercent ? "{0}%" : "{0} / {1}", "");
        if (approximate)
        {
            // Compared by reference, so the "~" string is rebuilt only when Get returns a
            // different string instance.
            if (!ReferenceEquals(text, _lastApproxSource)) { _lastApproxSource = text; _lastApproxText = "~" + text; }
            text = _lastApproxText;
        }
        MycopunkShared.GameHudText.SetText(_label, text);
        MycopunkShared.GameHudText.SetActive(_label, true);
    }
    private void Hide() { if (_label != null) MycopunkShared.GameHudText.SetActive(_label, false); }
    /// <summary>
    /// The label lives on its own object, so it is destroyed together with this component.
    /// </summary>
    private void OnDestroy() { if (_label != null) Destroy(_label.gameObject); }
}
