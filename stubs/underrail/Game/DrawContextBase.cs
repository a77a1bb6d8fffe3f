/*
 * Stand-in (not the real game): the base of the drawing context cp9, holding its loaded effects
 * by name in field a (cp9 itself has methods named a, which a C# type cannot have beside a field
 * of that name).
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public class DrawContextBase
{
    public Dictionary<string, Effect> a = new Dictionary<string, Effect>();
}
