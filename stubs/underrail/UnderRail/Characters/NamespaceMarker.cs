/*
 * Stand-in for the game (not the real game): the namespace UnderRail.Characters, which Works' files import
 * with a using directive but take no type from. A namespace exists only through a type, so it
 * holds this empty one.
 */
namespace UnderRail.Characters
{
    internal static class NamespaceMarker
    {
    }
}
