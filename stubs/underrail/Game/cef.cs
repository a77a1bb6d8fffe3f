/*
 * Stand-in for the game's type cef (not the real game): the escape menu. a() builds its six rows
 * (Resume, Save, Load, Export character, Options, Quit) through a(int, string), which makes one
 * button row with a text at a slot: a child of the menu, one row's pitch below the row before
 * it. Resume closes the menu; Save and Load close it and open the save / load screen in its place;
 * Quit closes it and quits to the main menu.
 */
using Microsoft.Xna.Framework;
using TimelapseVertigo.UI;

public class cef : amm
{
    const int Width = 240, Top = 20, Pitch = 36, RowHeight = 30;

    public cef()
    {
        d(new esj(Width, 2 * Top + 6 * Pitch));
        Location = new Point(300, 150);
        a();
    }

    /// <summary>Builds the menu's rows.</summary>
    protected void a()
    {
        string[] texts = { "Resume", "Save", "Load", "Export character", "Options", "Quit" };
        var rows = new zt[texts.Length];
        for (int k = 0; k < texts.Length; k++) rows[k] = a(k, texts[k]);
        rows[0].c((sender, e) => z());
        rows[1].c((sender, e) => Open(SavedGameManipulationMode.Save));
        rows[2].c((sender, e) => Open(SavedGameManipulationMode.Load));
        rows[5].c((sender, e) => { z(); bpo.GetServiceOrThrow<d4m>().avp(dla.a(TimelapseVertigo.Common.TimelapseWorkflows.QuitToMainMenu)); });
    }

    /// <summary>Makes a button row with a text at a slot.</summary>
    protected zt a(int slot, string text)
    {
        var row = new zt();
        row.g(text);
        row.d(new esj(Width - 40, RowHeight));
        row.Location = new Point(20, Top + slot * Pitch);
        aox(row);
        return row;
    }

    /// <summary>Closes the menu and opens the save / load screen where it was.</summary>
    void Open(SavedGameManipulationMode mode)
    {
        var on = ag();
        z();
        if (on != null) on.aox(new arv(mode, abx.InGame));
    }
}
