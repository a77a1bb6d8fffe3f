/*
 * Stand-in for the game's NameEncodeStrategyEnum (not the real game): how the save serializer
 * writes type names; FULL writes them whole.
 */
namespace Ouroboros.Common.Data
{
    public enum NameEncodeStrategyEnum
    {
        FULL,
    }
}
