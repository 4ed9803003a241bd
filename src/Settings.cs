using BepInEx.Configuration;
using UnityEngine;

namespace MycopunkHealthNumbers;

/// <summary>
/// The mod's settings, separated from the plugin lifecycle: Awake binds the entries here, and the
/// rest of the mod talks to this type instead of to the plugin's config fields.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Plugin.Awake assigns these fields. The properties below read .Value on every access, so
    /// changes from the cfg file or the menu apply at once. Reading a property before Awake throws.
    /// </summary>
    internal ConfigEntry<bool> EnabledEntry;
    internal ConfigEntry<string> FormatEntry;
    internal ConfigEntry<int> DecimalsEntry;
    internal ConfigEntry<string> CapFormatEntry;
    internal ConfigEntry<bool> HideWhenDeadEntry;
    internal ConfigEntry<Color> ColorEntry;
    internal ConfigEntry<bool> TeammatesEntry;
    internal ConfigEntry<float> TeammateOffsetXEntry;
    internal ConfigEntry<float> TeammateOffsetYEntry;
    internal ConfigEntry<float> TeammateFontScaleEntry;
    internal ConfigEntry<bool> TeammateNameColorEntry;
    internal ConfigEntry<bool> BossEntry;

    public bool Enabled => EnabledEntry.Value;
    public string Format => FormatEntry.Value;
    public int Decimals => DecimalsEntry.Value;
    public string CapFormat => CapFormatEntry.Value;
    public bool HideWhenDead => HideWhenDeadEntry.Value;
    public Color Color => ColorEntry.Value;
    public bool Teammates => TeammatesEntry.Value;
    public float TeammateOffsetX => TeammateOffsetXEntry.Value;
    public float TeammateOffsetY => TeammateOffsetYEntry.Value;
    public float TeammateFontScale => TeammateFontScaleEntry.Value;
    public bool TeammateNameColor => TeammateNameColorEntry.Value;
    public bool Boss => BossEntry.Value;
}
