/*
 * Stand-in for the game's type j7 (not the real game): an entity's talk aspect: its actor id in
 * dialogues e9(), the conversation it has of its own fd(), and a(..) to start talking to another.
 */
public class j7 : ble
{
    private readonly string actorId;
    private readonly string dialog;
    private j7 talkingTo;

    public j7(string actorId, string dialog)
    {
        this.actorId = actorId;
        this.dialog = dialog;
    }

    /// <summary>The actor id.</summary>
    public string e9() { return actorId; }

    /// <summary>The conversation it has of its own, or null.</summary>
    public string fd() { return dialog; }

    /// <summary>Starts talking to another (with a conversation of its own when one is named).</summary>
    public void a(j7 other, bool forced, string conversation, bool quiet)
    {
        talkingTo = other;
    }
}
