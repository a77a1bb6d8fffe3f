/*
 * Stand-in for the game's type li (not the real game): the service that holds the level being
 * played; ka() is what a world view is made over.
 */
public class li
{
    private object level;

    public li(object level) { this.level = level; }

    public object ka() { return level; }
}
