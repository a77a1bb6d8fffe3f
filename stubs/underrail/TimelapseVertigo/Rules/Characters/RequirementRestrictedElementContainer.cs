/*
 * Stand-in for the game's RequirementRestrictedElementContainer<T> (not the real game): an element
 * (a bonus, an effect) that counts only while its requirement holds; no requirement means always.
 * The third argument names where the element came from.
 */
using System;

namespace TimelapseVertigo.Rules.Characters
{
    public class RequirementRestrictedElementContainer<T>
    {
        public RequirementRestrictedElementContainer(T element, Func<bool> requirement, object source)
        {
            Element = element;
            Requirement = requirement;
            Source = source;
        }

        public T Element { get; }
        public Func<bool> Requirement { get; }
        public object Source { get; }

        /// <summary>Whether the element counts now.</summary>
        public bool Applies => Requirement == null || Requirement();
    }
}
