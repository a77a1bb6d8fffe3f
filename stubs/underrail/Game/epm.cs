/*
 * Stand-in for the game's type epm (not the real game): what a monitor reports: the character
 * seen d() and the monitor's aspect c().
 */
using Ouroboros.Common.Aspects;

public class epm
{
    private readonly c5x who;
    private readonly Aspect<c5x> monitor;

    public epm(c5x who, Aspect<c5x> monitor)
    {
        this.who = who;
        this.monitor = monitor;
    }

    /// <summary>The character seen.</summary>
    public c5x d() { return who; }

    /// <summary>The monitor.</summary>
    public Aspect<c5x> c() { return monitor; }
}
