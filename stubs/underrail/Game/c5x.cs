/*
 * Stand-in for the game's type c5x (not the real game): a creature's or a usable object's entity
 * on the map. It carries the flags field g (bit 8 marks the player, read by name), how lit it
 * stands, how see-through it is, and a name.
 */
public class c5x : b0b
{
    /// <summary>The entity's flags; the value-8 bit marks the player (World.SetPlayerFlag writes it by name).</summary>
    public new e2b g;

    /// <summary>How lit the entity stands, 0 (dark) to 1 (full light).</summary>
    public float m_light = 1f;

    /// <summary>How see-through the entity is; null when nothing has said so.</summary>
    public float? m_opacity;

    /// <summary>Whether the entity is on loan to the player's control (a party member's body).</summary>
    public bool m_borrowed;

    /// <summary>Whether this is the player's entity.</summary>
    public bool o() { return (g & e2b.d) != 0; }

    /// <summary>How lit the entity stands.</summary>
    public float l() { return m_light; }

    /// <summary>How see-through the entity is, or null.</summary>
    public float? ajl() { return m_opacity; }

    /// <summary>Whether the entity is on loan to the player's control.</summary>
    public bool bb() { return m_borrowed; }

    /// <summary>The entity's name (the thing's name field).</summary>
    public string y8() { return ((cae)this).b; }
}
