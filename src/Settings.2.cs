/*
 * Keeps the BepInEx config entries as fields and exposes their current values through read-only
 * properties. Each property reads `.Value` every time, so every entry has to be assigned before
 * its property is first used, or the read throws.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MycopunkHealthNumbers
{
    // The mod's options. Every value read at runtime goes through a property, so changes to the
    // config entries take effect without a reload.
    internal sealed class Settings
    {
        /// <summary>
        /// These are plain internal fields, so code in the same assembly can both set them and
        /// reach the entries themselves.
        /// </summary>
        internal ConfigEntry<bool> EnabledEntry, HideWhenDeadEntry;
        internal ConfigEntry<string> FormatEntry, CapFormatEntry;
        internal ConfigEntry<int> DecimalsEntry;
        internal ConfigEntry<Color> ColorEntry;
        internal ConfigEntry<bool> TeammatesEntry;
        internal ConfigEntry<float> TeammateOffsetXEntry, TeammateOffsetYEntry, TeammateFontScaleEntry;
        internal ConfigEntry<bool> TeammateNameColorEntry;

        public bool Enabled => EnabledEntry.Value;
        public string Format => FormatEntry.Value;
        public int Decimals => DecimalsEntry.Value;
        public string CapFormat => CapFormatEntry.Value;
        public bool HideWhenDead => HideWhenDeadEntry.Value;
        public Color Color => ColorEntry.Value;

        /// <summary>
        /// The teammate readout has its own offsets, font scale and name-colour switch.
        /// </summary>
        public bool Teammates => TeammatesEntry.Value;
        public float TeammateOffsetX => TeammateOffsetXEntry.Value;
        public float TeammateOffsetY => TeammateOffsetYEntry.Value;
        public float TeammateFontScale => TeammateFontScaleEntry.Value;
        public bool TeammateNameColor => TeammateNameColorEntry.Value;
    }
}
