/*
 * An attribute that can mark any element and keeps the since text it was given; derived classes
 * and overrides don't inherit it.
 */
using System;

namespace UnderRailWorks
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class StableAttribute : Attribute
    {
        public StableAttribute(string since)
        {
            Since = since;
        }

        public string Since { get; private set; }
    }
}
