/*
 * Stand-in for the game's type cnk (not the real game): the game's central service interface, the
 * game manager (d6f implements it; Works asks bpo for a cnk). It holds the state of the game being
 * played and the player's settings, and saves, lists, deletes and starts games.
 */
using System.Collections.Generic;

public interface cnk
{
    /// <summary>The state of the game being played; null outside a game.</summary>
    cyt aqu();

    /// <summary>The quest controller of the game being played.</summary>
    ex7 aqz();

    /// <summary>The zone being played, or null.</summary>
    c1a aqw();

    /// <summary>The player's settings.</summary>
    ls aq1();

    /// <summary>Saves the settings to their file and applies them.</summary>
    void arb(ls settings);

    /// <summary>Sets the fixed zoom of the world view (applied to the view now when asked).</summary>
    void ar1(float zoom, bool apply);

    /// <summary>Whether the game can be saved now.</summary>
    bool arh();

    /// <summary>Saves the game under a name; keepPrevious leaves the old save's files in place.</summary>
    void arg(string name, bool auto, bool keepPrevious);

    /// <summary>Deletes the named save.</summary>
    void arn(string name);

    /// <summary>The saves on disk.</summary>
    List<a3r> arm();

    /// <summary>Starts a new game's state.</summary>
    void arf();

    /// <summary>Exports the player's character to a character file.</summary>
    void arv();
}
