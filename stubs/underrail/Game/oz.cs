/*
 * Stand-in for the game's type oz (not the real game): a slider control; its value, range and
 * change handlers are the slider's (cs9).
 */
public class oz : cs9
{
}
