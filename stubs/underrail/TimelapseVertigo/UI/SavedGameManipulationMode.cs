/*
 * Stand-in for the game's SavedGameManipulationMode (not the real game): whether the save screen
 * saves or loads.
 */
namespace TimelapseVertigo.UI
{
    public enum SavedGameManipulationMode
    {
        Save,
        Load,
    }
}
