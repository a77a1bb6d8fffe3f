/*
 * Stand-in for the game's type d3q (not the real game): one of the actions an entity's action
 * manager runs (Works lets it run while the simulation is frozen).
 */
public class d3q : auv
{
}
