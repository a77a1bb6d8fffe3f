/*
 * Stand-in for the game's type tf (not the real game): what hands the player's orders (walk,
 * attack, talk, use...) to the player's entity; lj(order) gives one.
 */
public class tf
{
    private readonly ny receiver;

    public tf(ny receiver) { this.receiver = receiver; }

    /// <summary>The player's entity starts carrying out the order.</summary>
    public void lj(bad order)
    {
        receiver.a(order);
    }
}
