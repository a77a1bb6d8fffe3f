/*
 * Stand-in for the game's type or (not the real game): an NPC's combat behaviour: its root branch
 * choice (j) and the branch it takes to flee (k); the creature it steers is its e1k's.
 */
public class @or : e1k
{
    private fh j;
    private abg k;
}
