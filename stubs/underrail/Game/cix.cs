/*
 * Stand-in for the game's type cix (not the real game): the scheduler of the characters' actions,
 * where an action is queued with its priority (ix is the one the game runs).
 */
public abstract class cix
{
    /// <summary>Queues the action with the given priority.</summary>
    public abstract void g9(auv action, atp p);
}
