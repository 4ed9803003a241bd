using System.Collections.Generic;
using Tables = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>;

namespace MycopunkShared;

// A setting's tag for the mods menu: its name and description, by language code.
internal sealed class ModsMenuTag(string key, Tables names, Tables descriptions)
{
    // The tags for a ConfigDescription: the setting shows in the mods menu under these texts.
    public static object[] Label(string key, Tables names, Tables descriptions) =>
        new object[] { new ModsMenuTag(key, names, descriptions) };

    // The name in the language, else in English.
    public string Name(string language) =>
        names.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(key, out string name) ? name : names["en"][key];

    // The description in the language, else the ConfigDescription's own text.
    public string Description(string language, string own) =>
        descriptions.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(key, out string text) ? text : own;
}
