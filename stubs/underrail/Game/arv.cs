/*
 * Stand-in for the game's type arv (not the real game): the save / load screen. It lists the saves
 * the game manager (cnk) knows, with a "new save" row first when saving; a(save) selects one and
 * the screen's button (c) loads the selected save or saves over it. Its version label is field i.
 */
using System.Collections.Generic;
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
    }
}
