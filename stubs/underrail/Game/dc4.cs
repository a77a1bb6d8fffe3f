/*
 * Stand-in for the game's type dc4 (not the real game): how far an action or activity got in a
 * step. Works' files name the same states differently (Busy/Success/Cancelled, Completed for
 * Success, h for Cancelled), so the stand-in answers both.
 */
public enum dc4
{
    Busy,
    Success,
    Cancelled,
    Completed = Success,
    h = Cancelled,
}
