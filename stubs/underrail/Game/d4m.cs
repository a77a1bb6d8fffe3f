/*
 * Stand-in for the game's type d4m (not the real game): the service that runs the game's
 * workflows (startup, main menu, new game, loading); avp hands it a request to run next.
 */
public interface d4m
{
    void avp(dla request);
}
