/*
 * Stand-in for the game's type cq4 (not the real game): builds tooltip text: a line of one run
 * (text, colour, font), a line of two runs (a label and its value), and an item's tooltip (its
 * name, then its weight and, when asked, its price, as label and value lines).
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

public static class cq4
{
    /// <summary>A line of one run.</summary>
    public static dl6 a(string text, Color colour, string font)
    {
        return new dl6(new List<bph> { new bph(new d22(font, colour), text, null) });
    }

    /// <summary>A line of two runs.</summary>
    public static dl6 a(string text, Color colour, string second, Color secondColour, string font, string secondFont)
    {
        return new dl6(new List<bph> { new bph(new d22(font, colour), text, null), new bph(new d22(secondFont, secondColour), second, null) });
    }

    /// <summary>The item's tooltip, for a viewer; trade is set when it is shown in a trade.</summary>
    public static ecs a(coh item, efk viewer, bool price, int width, string font, eg trade, Color colour, Color labelColour, Color valueColour)
    {
        var rows = new List<dl6> { a(item.agj().az(), colour, font) };
        rows.Add(a("Weight: ", labelColour, item.Weight.ToString(CultureInfo.InvariantCulture), valueColour, font, font));
        if (price) rows.Add(a("Price: ", labelColour, item.Price().ToString(CultureInfo.InvariantCulture), valueColour, font, font));
        return new ecs(rows);
    }
}
