/*
 * Stand-in for the game's type bq1 (not the real game): the behaviour step that picks a target;
 * f7() runs the scan and gives the step found (field b, read by name).
 */
public class bq1 : abg
{
    /// <summary>What the last scan found, or null.</summary>
    public abg b;

    public bq1(e1k npc) : base(npc) { }

    /// <summary>Runs the scan: what it found.</summary>
    public abg f7() { return b; }
}
