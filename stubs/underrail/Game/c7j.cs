/*
 * Stand-in for the game's type c7j (not the real game): a container's use aspect. It holds the
 * container's bag (air), who owns it (ait), whether it has been searched (d), and the open (mz),
 * take (kj, then kl) and put (kk) steps Works hooks by name. A locked container (d2b) is picked by
 * the one using it before it opens; its loot (ery), if any, is rolled when it is first opened; opened
 * for the player, the loot window (c15) shows it.
 */
public class c7j : bim
{
    private readonly dbi bag = new dbi();
    private ctz owner;
    private bool searched;

    public c7j(c5x owner) : base(owner) { }

    /// <summary>The container's bag.</summary>
    public dbi air() { return bag; }

    /// <summary>Who owns it.</summary>
    public ctz ait() { return owner; }
    public void a(ctz value) { owner = value; }

    /// <summary>Whether anyone has looked in it.</summary>
    public bool d() { return searched; }

    /// <summary>Using a container opens it.</summary>
    protected override bool Use(c5x user, object tool)
    {
        var lockAspect = a8().GetAspect<d2b>();
        if (lockAspect != null && lockAspect.n() && lockAspect.a(user == null ? null : user.GetAspect<amc>(), lockAspect.j(), 0) != c9b.Success)
            return false;
        mz(user, null);
        return true;
    }

    /// <summary>Opens the container for a character (null: the game); the reason is for the log.
    /// Opened for the player, it shows in the loot window.</summary>
    public void mz(c5x opener, string reason)
    {
        var loot = searched ? null : a8().GetAspect<ery>();
        if (loot != null) loot.mx();
        searched = true;
        var screen = bpo.GetService<ps>() as dka;
        var body = opener == null ? null : opener.GetAspect<amc>();
        var game = bpo.GetService<cnk>();
        if (screen != null && body != null && game != null && game.aqu() != null && body.aa() == game.aqu().v()) screen.a(opener, this);
    }

    /// <summary>Takes an item out of the bag for a taker (an amc, or anything else for the player).</summary>
    public bool kj(dbi from, coh item, object taker)
    {
        if (from == null || item == null || !from.z5(item)) return false;
        kl(from, item, taker);
        return true;
    }

    /// <summary>An item has left the bag for a taker; what that means (ownership) is the game's.</summary>
    public void kl(dbi from, coh item, object taker)
    {
    }

    /// <summary>An item has been put into the bag by someone.</summary>
    public void kk(dbi into, coh item, object putter)
    {
    }
}
