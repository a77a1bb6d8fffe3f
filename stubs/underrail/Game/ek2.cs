/*
 * Stand-in for the game's type ek2 (not the real game): the quest controller behind ex7. It
 * starts, completes and fails quests in the quest log of the game state it was made for.
 */
public class ek2 : ex7
{
    readonly cyt state;

    public ek2(cyt state)
    {
        this.state = state;
    }

    /// <summary>Starts a quest; false when it is unknown or already in the log.</summary>
    public bool atb(string id, bool announce)
    {
        return false;
    }

    /// <summary>Marks an active quest completed.</summary>
    public void atc(string id, bool announce)
    {
    }

    /// <summary>Marks an active quest failed.</summary>
    public void atd(string id, bool announce)
    {
    }
}
