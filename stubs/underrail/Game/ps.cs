/*
 * Stand-in for the game's type ps (not the real game): the game screen's service interface (the
 * game screen dka implements it; Works asks bpo for a ps). It opens and closes the HUD windows,
 * starts conversations and barter, shows the combat panel, lays the interface out again, and
 * hands out the world view and its camera.
 */
using System.Collections.Generic;
using Ouroboros.Common.Data;

public interface ps
{
    /// <summary>Whether the game is paused.</summary>
    bool ak4();

    /// <summary>Whether the HUD windows are blocked now (a modal screen is up).</summary>
    bool alg();

    /// <summary>Lays the interface out again (after a size change or a new player).</summary>
    void anc();

    /// <summary>The world view.</summary>
    a7m akw();

    /// <summary>The world view's camera.</summary>
    dnn.Camera akx();

    /// <summary>Shows or hides the HUD.</summary>
    void amj();

    /// <summary>Unbinds the HUD from the player's sheet (before the sheet changes).</summary>
    void amy();

    /// <summary>Binds the HUD to the player's sheet again.</summary>
    void amx();

    /// <summary>Shows the combat panel.</summary>
    void am5();

    /// <summary>Hides the combat panel.</summary>
    void am6();

    /// <summary>Closes the container window.</summary>
    void am9();

    /// <summary>Opens barter between the player and a merchant; false when it can't.</summary>
    bool amw(b0b player, b0b merchant);

    /// <summary>Starts the named conversation; false when it can't.</summary>
    bool amu(string name, b0b initiator, b0b target, List<ble> actors, bool ignoreCombat, bool barkMode, bool face, PropertyCollection temp, bool a8, bool ignoreHostility);

    /// <summary>Opens / closes the inventory.</summary>
    void alv();
    void alw();

    /// <summary>Opens / closes the notes.</summary>
    void al3();
    void alu();

    /// <summary>Opens / closes crafting.</summary>
    void al4();
    void al5();

    /// <summary>Opens / closes the oddities.</summary>
    void al6();
    void al7();

    /// <summary>Opens / closes the psi window.</summary>
    void alx();
    void aly();

    /// <summary>Opens / closes the map.</summary>
    void alz();
    void al0();

    /// <summary>Opens / closes the change log.</summary>
    void al1();
    void al2();

    /// <summary>Opens / closes the character sheet.</summary>
    void al8();
    void al9();

    /// <summary>Opens / closes the combat stats.</summary>
    void als();
    void alt();

    /// <summary>Opens / closes the world map.</summary>
    void alq();
    void alr();
}
