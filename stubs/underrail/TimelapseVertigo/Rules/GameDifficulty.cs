/*
 * Stand-in for the game's GameDifficulty (not the real game): the difficulty a new game is started with.
 */
namespace TimelapseVertigo.Rules
{
    public enum GameDifficulty
    {
        Easy,
        Normal,
        Hard,
        Dominating,
    }
}
