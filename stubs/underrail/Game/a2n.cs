/*
 * Stand-in for the game's type a2n (not the real game): the Stealth skill.
 */
[a1("Stealth")]
public class a2n : csn
{
    public a2n() : base("Stealth", 0) { }
}
