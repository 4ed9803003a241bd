using System.Collections.Generic;

namespace MycopunkShared;

internal static class ModsMenuTag
{
    public static object[] Label(string key, Dictionary<string, Dictionary<string, string>> names, Dictionary<string, Dictionary<string, string>> descriptions) =>
        System.Array.Empty<object>();
}
