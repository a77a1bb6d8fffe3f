/*
 * Stand-in for the game's ExperienceSystem (not the real game): classic experience or studied
 * oddities. The oddity system answers to both of its names, StudiedOddities and
 * OddityExperienceSystem (Works' files use each).
 */
namespace TimelapseVertigo.Rules.Characters
{
    public enum ExperienceSystem
    {
        Classic = 0,
        StudiedOddities = 1,
        OddityExperienceSystem = StudiedOddities,
    }
}
