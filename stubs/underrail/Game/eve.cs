/*
 * Stand-in for the game's type eve (not the real game): the service that holds the game's
 * conversations by name (their files are in y1()); y3(name) is the conversation, null when there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;

public class eve
{
    private readonly Dictionary<string, azm> dialogs = new Dictionary<string, azm>();

    /// <summary>The folder the conversation files (name.udlg) are in.</summary>
    public string y1()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dialogs");
    }

    public azm y3(string name)
    {
        azm dialog;
        return name != null && dialogs.TryGetValue(name, out dialog) ? dialog : null;
    }

    public void a(string name, azm dialog)
    {
        dialogs[name] = dialog;
    }
}
