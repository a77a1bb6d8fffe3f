/*
 * Stand-in for the game's type arv (not the real game): the save / load screen. It lists the saves
 * the game manager (cnk) knows, with a "new save" row first when saving; a(save) selects one and
 * the screen's button (c) loads the selected save or saves over it (the save screen then closes).
 * Each save is a row that selects it when clicked; the button is under the rows. Its version label
 * is field i.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using TimelapseVertigo.Common;
using TimelapseVertigo.UI;

public class arv : euz
{
    private readonly SavedGameManipulationMode mode;
    private readonly abx from;
    private readonly List<a3r> saves;
    private a3r selected;

    /// <summary>The game version label.</summary>
    private avo i = new avo();

    public arv(SavedGameManipulationMode mode, abx from)
    {
        this.mode = mode;
        this.from = from;
        i.g("v" + dm9.d);
        aox(i);
        var game = bpo.GetService<cnk>();
        saves = game == null ? new List<a3r>() : game.arm();
        if (mode == SavedGameManipulationMode.Save) saves.Insert(0, new a3r());
        Location = new Point(300, 100);
        d(new esj(500, 420));
        i.Location = new Point(20, 10);
        for (int k = 0; k < saves.Count; k++)
        {
            var save = saves[k];
            var row = new zt();
            row.g(save.f() ? "New save" : save.c());
            row.d(new esj(460, 26));
            row.Location = new Point(20, 40 + k * 30);
            row.c((sender, e) => a(save));
            aox(row);
        }
        var button = new dak();
        button.g(mode == SavedGameManipulationMode.Load ? "Load" : "Save");
        button.d(new esj(120, 30));
        button.Location = new Point(20, 380);
        button.c(c);
        aox(button);
    }

    /// <summary>Selects a save.</summary>
    public void a(a3r save)
    {
        selected = save;
    }

    /// <summary>The button: loads the selected save, or saves over it (a new save is numbered
    /// after the saves there are).</summary>
    private void c(object sender, b25 e)
    {
        if (selected == null) return;
        if (mode == SavedGameManipulationMode.Load)
        {
            bpo.GetServiceOrThrow<d4m>().avp(dla.a(from == abx.MainMenu ? TimelapseWorkflows.MainMenu_SelectSaveGame
                : TimelapseWorkflows.MainMenu_SelectLoadGameSaveFileWhilePaused, new object[] { selected }));
            return;
        }
        var game = bpo.GetServiceOrThrow<cnk>();
        game.arg(selected.f() ? "Save " + saves.Count : selected.c(), false, false);
        if (ag() != null) ag().g(this);
    }
}
