/*
 * Stand-in for the game's type bq4 (not the real game): the Lockpicking skill (picking mechanical
 * locks).
 */
[a1("Lockpicking")]
public class bq4 : csn
{
    public bq4() : base("Lockpicking", 0) { }
}
