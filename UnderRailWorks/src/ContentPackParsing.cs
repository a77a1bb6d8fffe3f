/*
 * The part of ContentPack its parsers run through: the document's place stands as the file being
 * loaded while the parser runs, and a document of the wrong shape fails with that place in front.
 */
using System;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	public static partial class ContentPack
	{
		/// <summary>
		/// Where is put back afterwards, so a parse during a pack's load leaves that file's name in
		/// place. Example: "mymod/quest" and a missing key give "mymod/quest: missing \"id\"".
		/// </summary>
		private static T Parsing<T>(string where, Func<T> parse)
		{
			string saved = ContentPacks.Where;
			ContentPacks.Where = where;
			try
			{
				return parse();
			}
			catch (FormatException e)
			{
				throw new FormatException(where + ": " + e.Message, e);
			}
			finally
			{
				ContentPacks.Where = saved;
			}
		}
	}
}
