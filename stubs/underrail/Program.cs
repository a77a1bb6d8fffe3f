/*
 * Stand-in for the game UnderRail (not the real game): its entry point. Main makes the game (tb)
 * first, then runs it until it exits: the console's lines come from standard input, one a line,
 * and the game ends when input ends.
 */
using System;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        using (var game = new tb())
            game.Run();
    }
}
