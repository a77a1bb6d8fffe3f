/*
 * Stand-in for the game's type ex7 (not the real game): the quest controller as the game state
 * hands it out: start, complete and fail a quest by id.
 */
public interface ex7
{
    bool atb(string id, bool announce);
    void atc(string id, bool announce);
    void atd(string id, bool announce);
}
