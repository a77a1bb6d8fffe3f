/*
 * Stand-in for the game's type czo (not the real game): makes the background picture screens are
 * drawn on; a(size) makes one of the requested size.
 */
public class czo
{
    private esj size;

    public bg1 a(esj requested)
    {
        size = requested;
        return new bg1();
    }
}
