/*
 * Stand-in for the game's type eiz (not the real game): the attribute that gives a game data type
 * the name it is known by; a() is the name.
 */
using System;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, Inherited = false)]
public sealed class eiz : Attribute
{
    private readonly string name;

    public eiz(string name) { this.name = name; }

    public string a() { return name; }
}
