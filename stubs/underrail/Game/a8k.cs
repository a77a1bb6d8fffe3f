/*
 * Stand-in for the game's type a8k (not the real game): the main menu screen, made with the main
 * menu's controller; its buttons are zt fields.
 */
using Microsoft.Xna.Framework;

public class a8k : euz
{
    readonly azl controller;
    readonly zt newGame = new zt();
    readonly zt loadGame = new zt();
    readonly zt options = new zt();
    readonly zt exit = new zt();

    public a8k(azl controller)
    {
        this.controller = controller;
        a(newGame);
        a(loadGame);
        a(options);
        a(exit);
    }

    /// <summary>Gives a button the menu's look.</summary>
    void a(zt button)
    {
        button.textColour = Color.White;
        button.b = Color.Gold;
        button.c = Color.Gray;
        button.h = Color.Gray;
    }
}
