/*
 * Stand-in for the game's type ny (not the real game): the aspect by which an entity takes
 * orders; a() is the order it is carrying out now (null when idle).
 */
using Ouroboros.Common.Aspects;

public class ny : Aspect<c5x>
{
    private object current;

    public ny(c5x owner) : base(owner) { }

    /// <summary>The order being carried out, or null.</summary>
    public object a() { return current; }

    /// <summary>Starts carrying out an order (null: none).</summary>
    public void a(object order) { current = order; }
}
