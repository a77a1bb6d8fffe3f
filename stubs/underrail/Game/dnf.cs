/*
 * Stand-in for the game's type dnf (not the real game): one of the actions an entity's action
 * manager runs (Works lets it run while the simulation is frozen).
 */
public class dnf : auv
{
}
