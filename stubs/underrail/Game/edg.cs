/*
 * Stand-in for the game's type edg (not the real game): how the fog of war covers the map: not at
 * all (a), or shrouding what is out of sight (b).
 */
public enum edg
{
    a = 0,
    b = 1
}
