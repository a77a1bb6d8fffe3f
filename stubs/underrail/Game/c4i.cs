/*
 * Stand-in for the game's type c4i (not the real game): one step of the gameplay clock, how much
 * game time it advanced.
 */
public class c4i
{
    public System.TimeSpan a;

    public c4i(System.TimeSpan elapsed)
    {
        a = elapsed;
    }
}
