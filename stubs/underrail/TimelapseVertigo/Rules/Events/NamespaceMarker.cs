/*
 * Stand-in for the game (not the real game): the namespace TimelapseVertigo.Rules.Events, which Works' files import
 * with a using directive but take no type from. A namespace exists only through a type, so it
 * holds this empty one.
 */
namespace TimelapseVertigo.Rules.Events
{
    internal static class NamespaceMarker
    {
    }
}
