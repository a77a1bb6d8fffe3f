/*
 * Stand-in for the game's type acv (not the real game): the GOG Galaxy reporter's interface
 * (started, start, tick, shut down, reset, set/clear achievement, increment stat).
 */
public interface acv
{
    bool su();
    bool sv();
    void sw();
    void sx();
    bool sy(bool achievements);
    bool sz(string achievement);
    bool s0(string achievement);
    bool s1(string stat);
}
