/*
 * Declares an internal enum whose only member is A.
 */
namespace UnderRailWorks.Internal
{
    internal enum StyleOnly { A }
}
