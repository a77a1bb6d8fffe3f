/*
 * Stand-in for the game's type j7 (not the real game): an entity's talk aspect: its actor id in
 * dialogues e9(), the conversation it has of its own fd(), and a(..) to start talking to another:
 * the conversation opens on the game screen (ps.amu) between the two entities.
 */
using System.Collections.Generic;

public class j7 : ble
{
    private readonly b0b entity;
    private readonly string actorId;
    protected string dialog;

    public j7(b0b entity, string actorId, string dialog)
    {
        this.entity = entity;
        this.actorId = actorId;
        this.dialog = dialog;
    }

    /// <summary>The actor id.</summary>
    public string e9() { return actorId; }

    /// <summary>The conversation it has of its own, or null.</summary>
    public string fd() { return dialog; }

    /// <summary>Starts talking to another: the conversation named, else the other's own; nothing without one or outside the game screen.</summary>
    public void a(j7 other, bool forced, string conversation, bool quiet)
    {
        var screen = bpo.GetService<ps>();
        string name = conversation ?? other.fd();
        if (screen == null || name == null) return;
        screen.amu(name, entity, other.entity, new List<ble> { this, other }, forced, false, true, null, false, false);
    }
}
