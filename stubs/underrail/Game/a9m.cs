/*
 * Stand-in for the game's type a9m (not the real game): what the character screen is open for:
 * a looking at a sheet, b a level-up, c making a new character (Works names them both ways).
 */
public enum a9m
{
    a,
    b,
    c,
    Character = a,
    LevelUp = b,
    Builder = c,
}
