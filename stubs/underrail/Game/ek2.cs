/*
 * Stand-in for the game's type ek2 (not the real game): the quest controller behind ex7. It
 * starts, completes and fails quests in the quest log of the game state it was made for: a quest
 * of the registry (ao5) starts as an active entry; completing or failing moves an active entry to
 * the completed or failed list. Completing gives the player the quest's experience.
 */
using System.Linq;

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
        var quest = ao5.a(id);
        var log = state.t();
        if (quest == null || log.c().Concat(log.a()).Concat(log.b()).Any(e => e.d() == quest.c())) return false;
        var entry = new eza(quest);
        entry.a(e3c.a);
        log.c().Add(entry);
        return true;
    }

    /// <summary>Marks an active quest completed; the player gains its experience.</summary>
    public void atc(string id, bool announce)
    {
        if (Move(id, e3c.b) == null) return;
        var player = state.v() as e3q;
        var quest = ao5.a(id);
        if (player != null && quest != null && quest.e() > 0) player.c(quest.e());
    }

    /// <summary>Marks an active quest failed.</summary>
    public void atd(string id, bool announce)
    {
        Move(id, e3c.c);
    }

    /// <summary>Moves the active entry of the quest to the list of its new state; null when it isn't active.</summary>
    eza Move(string id, e3c to)
    {
        var log = state.t();
        var entry = log.c().FirstOrDefault(e => e.d() == id);
        if (entry == null) return null;
        log.c().Remove(entry);
        entry.a(to);
        (to == e3c.b ? log.a() : log.b()).Add(entry);
        return entry;
    }
}
