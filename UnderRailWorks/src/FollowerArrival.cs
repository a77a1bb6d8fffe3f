/*
 * Holds the arriving follower and Old; only this assembly creates or sets them.
 */
namespace UnderRailWorks
{
  public sealed class FollowerArrival
  {
    internal FollowerArrival() { }

    public Character Follower { get; internal set; }

    public Character Old { get; internal set; }
  }
}
