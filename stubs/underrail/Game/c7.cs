/*
 * Stand-in for the game's type c7 (not the real game): the step of a throw's sequence where the
 * thrown thing lands on an entity.
 */
public class c7
{
    readonly b0b target;
    bool landed;

    public c7(b0b target)
    {
        this.target = target;
    }

    /// <summary>The thrown thing lands.</summary>
    void a()
    {
        landed = true;
    }

    /// <summary>The entity it lands on.</summary>
    b0b b()
    {
        return target;
    }
}
