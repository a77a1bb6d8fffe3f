/*
 * Stand-in for the game's Hotkey (not the real game): the player actions the settings bind to
 * keys. Highlight is 35, the constant the game's highlight checks load.
 */
namespace TimelapseVertigo.Common.Settings
{
    public enum Hotkey
    {
        Inventory = 0,
        Character = 1,
        Journal = 2,
        Map = 3,
        EndTurn = 4,
        QuickSave = 5,
        QuickLoad = 6,
        Highlight = 35,
        ReverseHighlight = 36,
    }
}
