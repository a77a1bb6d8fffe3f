/*
 * Stand-in for the game's type dkk (not the real game): a cell of a bag view. A drag from it and
 * a drop on it are each their own small endpoint that knows the cell.
 */
public class dkk : cqy
{
    /// <summary>A drop on the cell.</summary>
    class a : ebk
    {
        readonly dkk cell;

        public a(dkk cell)
        {
            this.cell = cell;
        }
    }

    /// <summary>A drag from the cell.</summary>
    class b : ebk
    {
        readonly dkk cell;

        public b(dkk cell)
        {
            this.cell = cell;
        }
    }

    public override ebk yh()
    {
        return new b(this);
    }

    public override ebk anr()
    {
        return new a(this);
    }
}
