/*
 * Stand-in for the game's type ebk (not the real game): one end of an item move, a place an item
 * can be dragged from or dropped on (a bag view, an equipment cell).
 */
public interface ebk
{
}
