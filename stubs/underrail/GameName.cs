/*
 * Stand-in game (not the real game): marks a member whose game name C# can't declare beside another
 * member of that name; stubs/rename gives it that name after the build.
 */
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
public sealed class GameNameAttribute : Attribute
{
    public GameNameAttribute(string name) { }
}
