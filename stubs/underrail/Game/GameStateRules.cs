/*
 * Stand-in base of the game's type cyt (not the real game): the custom rules a new game was
 * started with. The game keeps them in a public field named r beside cyt's own method r(), which
 * C# allows only across a base class, so the field lives here.
 */
public class GameStateRules
{
    /// <summary>The custom rules object; null when the game uses a stock difficulty.</summary>
    public object r;
}
