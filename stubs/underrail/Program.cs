/*
 * Stand-in for the game UnderRail: its entry point. Not the real game.
 */
static class Program
{
    static void Main(string[] args)
    {
    }
}
