/*
 * Stand-in for the game's type d2b (not the real game): the lock aspect of a door or container:
 * whether it is locked (n), its kind (j: picked or hacked), its difficulty (p), whether it can be
 * picked at all (e), the key that opens it (g) and who guards it (o). a(picker, kind, tool bonus)
 * is one attempt: the picker's Lockpicking or Hacking skill plus the tool bonus must reach the
 * difficulty, and the lock opens.
 */
using TimelapseVertigo.Playfield.Locale;

public class d2b : Ouroboros.Common.Aspects.Aspect<c5x>
{
    private bool locked;
    private readonly LockType kind;
    private readonly int difficulty;
    private readonly bool pickable;
    private readonly string key;
    private readonly d1c watch;

    public d2b(c5x owner, LockType kind, int difficulty, bool pickable, string key, d1c watch) : base(owner)
    {
        locked = true;
        this.kind = kind;
        this.difficulty = difficulty;
        this.pickable = pickable;
        this.key = key;
        this.watch = watch;
    }

    /// <summary>Whether it is locked.</summary>
    public bool n() { return locked; }

    /// <summary>Locks or unlocks it.</summary>
    public void e(bool value) { locked = value; }

    /// <summary>Whether it is picked (mechanical) or hacked (electronic).</summary>
    public LockType j() { return kind; }

    /// <summary>The difficulty of picking it.</summary>
    public int p() { return difficulty; }

    /// <summary>Whether it can be picked at all.</summary>
    public bool e() { return pickable; }

    /// <summary>The code of the key that opens it, or null.</summary>
    public string g() { return key; }

    /// <summary>How it is watched.</summary>
    public d1c o() { return watch; }

    /// <summary>One attempt to open it; the lock opens on success.</summary>
    public c9b a(amc picker, LockType how, int toolBonus)
    {
        efk sheet = picker == null ? null : picker.aa();
        csn skill = sheet == null ? null : sheet.bn().a(how == LockType.Lockpick ? "Lockpicking" : "Hacking");
        if (!locked) return c9b.Success;
        if (!pickable || skill == null || skill.g() + toolBonus < difficulty) return c9b.Failed;
        locked = false;
        return c9b.Success;
    }
}
