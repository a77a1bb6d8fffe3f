/*
 * Stand-in for the game's EntityAspectReference<TAspect, TTarget> (not the real game): a
 * reference to an entity's aspect, as rules and actions name the one acting.
 */
namespace Ouroboros.Playfield.References
{
    public class EntityAspectReference<TAspect, TTarget> where TAspect : class
    {
        readonly TAspect aspect;

        public EntityAspectReference(TAspect aspect) { this.aspect = aspect; }

        /// <summary>The aspect referred to.</summary>
        public TAspect Aspect => aspect;
    }
}
