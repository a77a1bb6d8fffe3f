/*
 * Stand-in for the game's type eve (not the real game): the service that holds the game's
 * conversations by name. y3(name) reads the conversation from its file, <y1()>/<name>.udlg (a
 * name like characters\guard names a file in a subfolder), each time it is asked; null when there
 * is none. One "Key=Value" a line (blank lines and lines starting with # are skipped):
 *   Cancellable=true            Escape may close the conversation
 *   Line=<id> <text>            a line the one talked to says to the player; the first one starts
 *   Answer=<id> <text>          the player's answer to the line above it
 *   Next=<id>                   where the line or answer above leads (a line's next, an answer's reply)
 *   If=<variable> <value>       the line or answer above shows only while the game's variable has that value
 *   GreyedIf=<variable> <value> the answer above is greyed out while the variable has that value
 *   Do=<variable> <value>       reaching the line or answer above sets the variable to that value
 * The conversation has two sides: the one talked to (speaks the lines) and the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public class eve
{
    /// <summary>The folder the conversation files (name.udlg) are in.</summary>
    public string y1()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dialogs");
    }

    /// <summary>Reads the named conversation (see the header); null when there is no such file.</summary>
    public azm y3(string name)
    {
        if (name == null) return null;
        var file = Path.Combine(y1(), name.Replace('\\', Path.DirectorySeparatorChar) + ".udlg");
        if (!File.Exists(file)) return null;
        var model = new azm(name);
        var npc = new ax8("npc");
        var player = new ax8("player");
        model.a().Add(npc);
        model.a().Add(player);
        var start = new a31("Start Element");
        model.a(start);
        var nodes = new Dictionary<string, d55>();
        var links = new List<KeyValuePair<d55, string>>();
        ad7 line = null;
        d55 last = null;
        foreach (string raw in File.ReadAllLines(file))
        {
            string text = raw.Trim();
            int eq = text.IndexOf('=');
            if (text.Length == 0 || text.StartsWith("#") || eq < 0) continue;
            string key = text.Substring(0, eq).Trim(), value = text.Substring(eq + 1).Trim();
            int space = value.IndexOf(' ');
            string first = space < 0 ? value : value.Substring(0, space);
            string rest = space < 0 ? string.Empty : value.Substring(space + 1).Trim();
            switch (key)
            {
                case "Cancellable": model.b(bool.Parse(value)); break;
                case "Line":
                    line = new ad7(first);
                    line.b(npc);
                    line.a(player);
                    line.b(rest);
                    if (start.k().Count == 0) start.k().Add(line);
                    nodes[first] = last = line;
                    break;
                case "Answer":
                    var answer = new atr(first);
                    answer.b(rest);
                    line.a().Add(answer);
                    nodes[first] = last = answer;
                    break;
                case "Next": links.Add(new KeyValuePair<d55, string>(last, value)); break;
                case "If": last.b(new VariableCondition(first, rest)); break;
                case "GreyedIf": ((atr)last).a(new VariableCondition(first, rest)); break;
                case "Do": ((dzc)last).e().Add(new SetVariable(first, rest)); break;
                default: throw new InvalidDataException(file + ": unknown key " + key);
            }
        }
        foreach (var link in links)
        {
            d55 to;
            if (!nodes.TryGetValue(link.Value, out to)) throw new InvalidDataException(file + ": no line or answer " + link.Value);
            link.Key.k().Add(to);
        }
        return model;
    }

    /// <summary>The game's variables; null outside a game.</summary>
    internal static Ouroboros.Common.Data.PropertyCollection Variables()
    {
        var game = bpo.GetService<cnk>();
        return game == null || game.aqu() == null ? null : game.aqu().r();
    }
}

/// <summary>A conversation's condition: the game's variable has the value (as text, in any case).</summary>
public class VariableCondition : dnh
{
    private readonly string name;
    private readonly string value;

    public VariableCondition(string name, string value)
    {
        this.name = name;
        this.value = value;
    }

    public override bool cw(bq8 context, bq8 temp)
    {
        var variables = eve.Variables();
        object set = variables == null ? null : variables.GetPropertyValue(name);
        return string.Equals(Convert.ToString(set, CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>A conversation's effect: sets the game's variable to the value (its text).</summary>
public class SetVariable : esc
{
    private readonly string name;
    private readonly string value;

    public SetVariable(string name, string value)
    {
        this.name = name;
        this.value = value;
    }

    /// <summary>Sets the variable; 1 when it was set, 0 outside a game.</summary>
    public override int d5(bq8 context, bq8 temp)
    {
        var variables = eve.Variables();
        if (variables == null) return 0;
        variables[name] = value;
        return 1;
    }
}
