/*
 * Stand-in for the game's type atp (not the real game): how urgent a queued action is.
 */
public enum atp
{
    Low,
    Medium,
    High
}
