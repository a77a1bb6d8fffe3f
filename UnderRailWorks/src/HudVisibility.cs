/*
 * Holds whether the HUD is shown; only this assembly creates or sets it.
 */
namespace UnderRailWorks
{
    /// <summary>Whether the HUD is visible.</summary>
    public sealed class HudVisibility
    {
        internal HudVisibility()
        {

        }

        public bool Visible { get; internal set; }
    }
}
