/*
 * Stand-in for the game's type c0b (not the real game): the Traps skill (finding and disarming
 * traps).
 */
[a1("Traps")]
public class c0b : csn
{
    public c0b() : base("Traps", 0) { }
}
