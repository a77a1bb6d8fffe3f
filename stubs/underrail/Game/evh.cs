/*
 * Stand-in for the game's type evh (not the real game): the inventory window, over a character's
 * sheet.
 */
public class evh : a9t
{
    private readonly au2 sheet;

    public evh(au2 sheet) { this.sheet = sheet; }
}
