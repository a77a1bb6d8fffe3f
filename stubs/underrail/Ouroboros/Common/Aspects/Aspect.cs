/*
 * Stand-in for the game's Aspect<T> (not the real game): a part of an entity (its stats, its
 * trade, its lock...); a8() is the entity it belongs to.
 */
namespace Ouroboros.Common.Aspects
{
    public abstract class Aspect<T> where T : class
    {
        T owner;

        protected Aspect() { }

        protected Aspect(T owner) { this.owner = owner; }

        /// <summary>The entity the aspect belongs to.</summary>
        public T a8() => owner;
    }
}
