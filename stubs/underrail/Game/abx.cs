/*
 * Stand-in for the game's type abx (not the real game): where the save/load screen was opened
 * from; the default value is the main menu.
 */
public enum abx
{
    MainMenu,
    InGame
}
