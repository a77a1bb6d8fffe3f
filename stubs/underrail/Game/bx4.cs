/*
 * Stand-in for the game's type bx4 (not the real game): a monitor's screen: cr(event) takes what
 * the monitor reports, keeping the characters it sees now (nq starts one, ehk ends one).
 */
using System.Collections.Generic;

public class bx4
{
    private readonly HashSet<c5x> seen = new HashSet<c5x>();

    /// <summary>Takes a monitor's report.</summary>
    public void cr(epm report)
    {
        if (report is nq) seen.Add(report.d());
        else if (report is ehk) seen.Remove(report.d());
    }
}
