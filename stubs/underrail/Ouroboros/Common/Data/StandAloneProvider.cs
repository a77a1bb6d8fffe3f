/*
 * Stand-in for the game's StandAloneProvider<T> (not the real game): a provider holding its value
 * itself.
 */
using Ouroboros.Common;

namespace Ouroboros.Common.Data
{
    public class StandAloneProvider<T> : IProvider<T>
    {
        public StandAloneProvider(T value) { Value = value; }

        public T Value { get; }
    }
}
