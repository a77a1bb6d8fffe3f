/*
 * Event objects handed to mod handlers before the game carries out an action. A handler calls
 * Cancel to stop it. Cancelling only ever turns on, and it keeps the first mod that asked.
 * Constructors and setters are internal, so the toolkit fills these objects and mods read them.
 * The exceptions are DialogStart.Name, which a handler may set, and NewCharacter, which carries
 * the sheet for export.
 */
namespace UnderRailWorks;

/// <summary>Passed along to mods, set <see cref="Cancel"/> to stop the action.</summary>
public class Cancellable
{
    /// <summary>
    /// Protected, so only the event types below can create one.
    /// </summary>
    protected Cancellable() { }

    /// <summary>Stops the action and keeps which mod stopped it first.</summary>
    public void Cancel()
    {
        // Later calls keep Cancelled true but leave CancelledBy as the first caller, taken from
        // ModScope.Current at that call.
        if (!Cancelled)
            CancelledBy = UnderRailWorks.Internal.ModScope.Current;
        Cancelled = true;
    }

    /// <summary>True once some mod called <see cref="Cancel"/>.</summary>
    public bool Cancelled { get; private set; }
    /// <summary>Id of the mod that called <see cref="Cancel"/> first.</summary>
    public string? CancelledBy { get; private set; }
}

/// <summary>The player wants to talk to a merchant. Cancel keeps the trade window closed.</summary>
public sealed class TradeStart : Cancellable
{
    internal TradeStart() { }
    public Character Merchant { get; internal set; }
}

/// <summary>A container is about to open for a character. Cancel keeps it shut.</summary>
public sealed class ContainerOpen : Cancellable
{
    internal ContainerOpen() { }
    /// <summary>
    /// Both are nullable, so handlers must check them before use.
    /// </summary>
    public Container? Container { get; internal set; }
    public Character? Character { get; internal set; }
}

/// <summary>An item is about to be dropped onto the ground from an opened inventory. Cancel keeps it in place.</summary>
public sealed class ItemDrop : Cancellable
{
    internal ItemDrop() { }
    public Item Item { get; internal set; }
    public Character Character { get; internal set; }
}

/// <summary>An item is about to leave a container for a character (take, take all, buying from a merchant). Cancel keeps it in the container.</summary>
public sealed class ItemTake : Cancellable
{
    internal ItemTake() { }
    public Container Container { get; internal set; }
    public Item Item { get; internal set; }
    public Character Character { get; internal set; }
}

/// <summary>A dialogue is about to open. Cancel keeps it closed. Set Name to open a different one instead.</summary>
public sealed class DialogStart : Cancellable
{
    internal DialogStart() { }
    /// <summary>Leave null to open the dialogue that was asked for.</summary>
    public string? Name { get; set; }
    public Character With { get; internal set; }
}

/// <summary>An item is about to be put in a weapon hand or worn. Cancel keeps it off.</summary>
public sealed class EquipAttempt : Cancellable
{
    internal EquipAttempt() { }
    public Character Character { get; internal set; }
    public Item Item { get; internal set; }
}

/// <summary>A character is about to leave the zone. Cancel to stay.</summary>
public sealed class ZoneLeave : Cancellable
{
    internal ZoneLeave() { }
    public string From { get; internal set; }
    public string To { get; internal set; }
    public string Entry { get; internal set; }
    /// <summary>
    /// Nullable, unlike the character in most other events.
    /// </summary>
    public Character? Character { get; internal set; }
    /// <summary>Whether the one leaving is the player.</summary>
    public bool IsPlayer { get; internal set; }
}

/// <summary>Weapon hand switch (Tab). <see cref="ToSecondary"/> is the hand being switched to. Cancel keeps the current hand.</summary>
public sealed class WeaponSwitch : Cancellable
{
    internal WeaponSwitch() { }
    public Character Character { get; internal set; }
    public bool ToSecondary { get; internal set; }
}

/// <summary>An inventory craft is about to run. Cancel keeps the components.</summary>
public sealed class CraftAttempt : Cancellable
{
    internal CraftAttempt() { }
    public Character Character { get; internal set; }
    public Recipe Recipe { get; internal set; }
    public System.Collections.Generic.IDictionary<string, Item> Components { get; internal set; }
}

/// <summary>
/// A new character sheet was made. <see cref="ExportTo(System.String)"/> saves it
/// as a character file.
/// </summary>
public sealed class NewCharacter : Cancellable
{
    internal NewCharacter() { }
    public string? Name { get; internal set; }
    /// <summary>
    /// The toolkit sets this before handing the event out; ExportTo writes it. The one-argument
    /// overload stamps the current local time as the made date.
    /// </summary>
    internal au2 Sheet = null!;

    /// <summary>Saves the sheet as a character file the game loads like its own, true on success.</summary>
    public bool ExportTo(string path) => World.WriteSheet(Sheet, path, System.DateTime.Now);
    /// <summary>As <see cref="ExportTo(System.String)"/>, with the given made date.</summary>
    public bool ExportTo(string path, System.DateTime made) => World.WriteSheet(Sheet, path, made);
}
