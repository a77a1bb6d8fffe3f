/*
 * Holds numbers about a shot. Only this assembly can create a Shot or set its values; other code
 * can only read them.
 */
namespace UnderRailWorks
{
    public sealed class Shot
    {
        internal Shot()
        {
        }

        public double Chance { get; internal set; }

        public bool Ranged { get; internal set; }

        public double Distance { get; internal set; }

        public double Light { get; internal set; }

        public double IfClose { get; internal set; }

        public double IfLit { get; internal set; }
    }
}
