using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MycopunkShared;

// The plugin's page in the game's settings menu: its settings tagged by ModsMenuTag.
internal static class ModsMenu
{
    static BaseUnityPlugin _plugin;

    public static void Install(Harmony harmony, BaseUnityPlugin plugin)
    {
        _plugin = plugin;
        harmony.Patch(AccessTools.Method(typeof(SettingsMenu), nameof(SettingsMenu.Open)),
            postfix: new HarmonyMethod(typeof(ModsMenu), nameof(AddPage)));
    }

    // Runs as the menu opens: one item per tagged entry, named in the game's language. Values are
    // text as in the .cfg; setting one sets the entry, which applies at once and saves the file.
    static void AddPage(SettingsMenu __instance)
    {
        var page = new SettingsPage { Title = _plugin.Info.Metadata.Name };
        foreach (var (_, entry) in _plugin.Config)
            if (entry.Description.Tags.OfType<ModsMenuTag>().FirstOrDefault() is ModsMenuTag tag)
                page.Items.Add(new SettingsItem
                {
                    Name = tag.Name(SettingsMenu.Language),
                    Description = tag.Description(SettingsMenu.Language, entry.Description.Description),
                    Value = () => TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType),
                    Set = text => entry.BoxedValue = Parse(text, entry),
                });
        __instance.Pages.Add(page);
    }

    // A colour chosen in the menu keeps the opacity the .cfg gives it.
    static object Parse(string text, ConfigEntryBase entry)
    {
        object value = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
        return value is Color c && entry.BoxedValue is Color old ? new Color(c.r, c.g, c.b, old.a) : value;
    }
}
