/*
 * Stand-in for the game's type au2 (not the real game): a character's sheet that knows its body:
 * the entity it is bound to (its one b0b field), bound with a(b0b) and read with b(), and the
 * observer it sees the map as (a(), what a world view measures its fog from).
 */
public class au2 : efk
{
    private b0b m_a;
    private readonly bag m_c = new bag();

    public au2(string id, string name) : base(id, name) { }

    /// <summary>Binds the sheet to its body.</summary>
    public void a(b0b body)
    {
        m_a = body;
    }

    /// <summary>The body the sheet is bound to, or null.</summary>
    public b0b b()
    {
        return m_a;
    }

    /// <summary>The observer the character sees the map as.</summary>
    public bag a()
    {
        return m_c;
    }
}
