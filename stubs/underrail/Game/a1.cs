/*
 * Stand-in for the game's type a1 (not the real game): the attribute that gives a skill type its
 * name (a()).
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
public class a1 : Attribute
{
    private readonly string name;

    public a1(string name)
    {
        this.name = name;
    }

    /// <summary>The skill's name.</summary>
    public string a() { return name; }
}
