/*
 * Stand-in for the game's type a8k (not the real game): the main menu screen, made with the main
 * menu's controller. Its six buttons (zt fields) stand top to bottom in a column panel: New Game,
 * Resume, Load Game, Options, Credits, Exit; a label under them gives the game's version. New Game
 * asks the controller; Load Game, Options and Credits open the load screen, the options dialog and
 * the credits over the menu.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using TimelapseVertigo.UI;

public class a8k : euz
{
    const int ButtonWidth = 200;
    const int ButtonHeight = 30;
    const int ButtonGap = 40;

    readonly azl controller;
    readonly euz panel = new euz();
    readonly zt newGame = new zt();
    readonly zt resume = new zt();
    readonly zt loadGame = new zt();
    readonly zt options = new zt();
    readonly zt credits = new zt();
    readonly zt exit = new zt();
    readonly avo version = new avo();

    public a8k(azl controller)
    {
        this.controller = controller;
        panel.Location = new Point(40, 300);
        panel.d(new esj(ButtonWidth, 6 * ButtonGap));
        aox(panel);
        var y = 0;
        foreach (var button in new[] { newGame, resume, loadGame, options, credits, exit })
        {
            a(button);
            button.Location = new Point(0, y);
            panel.aox(button);
            y += ButtonGap;
        }
        newGame.g("New Game");
        resume.g("Resume");
        loadGame.g("Load Game");
        options.g("Options");
        credits.g("Credits");
        exit.g("Exit");
        newGame.c((sender, e) => this.controller.aty());
        loadGame.c((sender, e) => aox(new arv(SavedGameManipulationMode.Load, abx.MainMenu)));
        options.c((sender, e) => aox(new t1()));
        credits.c((sender, e) => aox(new cco(new List<string>())));
        version.g("Version: " + dm9.d);
        version.Location = new Point(40, 300 + 6 * ButtonGap);
        aox(version);
    }

    /// <summary>Gives a button the menu's look and size.</summary>
    void a(zt button)
    {
        button.textColour = Color.White;
        button.b = Color.Gold;
        button.c = Color.Gray;
        button.h = Color.Gray;
        button.d(new esj(ButtonWidth, ButtonHeight));
    }
}
