/*
 * Carries the OpenWindow that was opened; it is set only within this assembly.
 */
namespace UnderRailWorks
{
	/// <summary>Tells which window was opened.</summary>
	public sealed class WindowOpen
	{
		internal WindowOpen()
		{
		}

		public OpenWindow Window { get; internal set; }
	}
}
