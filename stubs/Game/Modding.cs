// Stand-in for the game's mod metadata attribute (MycoMod): it only labels the plugin.
using System;

[Flags]
public enum ModFlags { None = 0, ClientSide = 1, SinglePlayer = 2, RequiredByAll = 4 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoModAttribute : Attribute
{
    public string Name { get; }
    public ModFlags Flags { get; }
    public MycoModAttribute(string name = null, ModFlags flags = ModFlags.None) { Name = name; Flags = flags; }
}
