/*
 * Stand-in for the game's type eds (not the real game): what an NPC's AI turn is handed. Works
 * only names the type in the parameter lists it looks up.
 */
public class eds
{
}
