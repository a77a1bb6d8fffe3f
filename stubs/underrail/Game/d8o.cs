/*
 * Stand-in for the game's type d8o (not the real game): the flags a character sheet may carry.
 * CS_HIDE_SAVE keeps one base ability from rising; CS_MUTANT (262144) marks a mutant.
 */
[System.Flags]
public enum d8o : long
{
    CS_HIDE_SAVE = 0x100,
    CS_MUTANT = 0x40000
}
