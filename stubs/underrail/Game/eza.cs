/*
 * Stand-in for the game's type eza (not the real game): a quest's entry in the quest log: the
 * quest, its state, and whether the entry has been read.
 */
public class eza
{
    private readonly eei quest;
    private e3c state;
    private bool read;

    public eza(eei quest) { this.quest = quest; }

    /// <summary>The quest's id.</summary>
    public string d() { return quest.c(); }

    /// <summary>The state.</summary>
    public e3c c() { return state; }

    public void a(e3c value) { state = value; }

    /// <summary>Whether the entry was read.</summary>
    public bool b() { return read; }

    /// <summary>Marks the entry read or unread.</summary>
    public void a(bool value) { read = value; }
}
