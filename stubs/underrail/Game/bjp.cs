/*
 * Stand-in for the game's type bjp (not the real game): what an entity that blocks nothing
 * is handed (b0b.a(bjp)); it carries nothing of its own.
 */
public class bjp
{
}
