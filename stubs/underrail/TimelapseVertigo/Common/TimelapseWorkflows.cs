/*
 * Stand-in for the game's TimelapseWorkflows (not the real game): the screen flows the game's
 * workflow runner can be sent to.
 */
namespace TimelapseVertigo.Common
{
    public enum TimelapseWorkflows
    {
        Startup = 0,
        MainMenu_SelectSaveGame = 1,
        MainMenu_SelectLoadGameSaveFileWhilePaused = 2,
        MainMenu_NewGame = 3,
        NewGame_Start = 4,
        QuitToMainMenu = 5,
        CharacterCreation = 13,
    }
}
