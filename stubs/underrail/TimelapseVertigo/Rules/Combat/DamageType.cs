/*
 * Stand-in for the game's DamageType (not the real game): the kinds of damage.
 */
namespace TimelapseVertigo.Rules.Combat
{
    public enum DamageType
    {
        Mechanical,
        Heat,
        Cold,
        Electricity,
        Acid,
        Energy,
        Bio,
    }
}
