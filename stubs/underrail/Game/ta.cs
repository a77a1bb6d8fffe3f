/*
 * Stand-in for the game's type ta (not the real game): a control that shows an item stack; x6()
 * is the stack (null when empty).
 */
public interface ta
{
    coh x6();
}
