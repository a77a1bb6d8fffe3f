/*
 * Stand-in for the game's type ax8 (not the real game): one side of a dialog (a speaker), by the
 * id of its character, and the entity speaking once the dialog runs.
 */
public class ax8
{
    private readonly string id;
    private b0b entity;

    public ax8(string id) { this.id = id; }

    /// <summary>Binds the speaker to the entity speaking (the dialog does it when it starts).</summary>
    public void a(b0b speaking) { entity = speaking; }

    /// <summary>The speaker's name: its entity's name, else its id.</summary>
    public string fa()
    {
        var name = entity == null ? null : ((cae)entity).b;
        return string.IsNullOrEmpty(name) ? id : name;
    }

    /// <summary>The entity speaking, or null.</summary>
    public b0b h7() { return entity; }
}
