/*
 * Stand-in for the game's type nw (not the real game): a character's defences: its health, its
 * resistances and defence ratings, and how an incoming blow is taken.
 */
using System.Collections.Generic;
using TimelapseVertigo.Common.Data;
using TimelapseVertigo.Rules.Combat;

public class nw
{
    /// <summary>Health: a value between zero and its maximum.</summary>
    class Vitality : IBoundVariable<float>
    {
        float value;
        readonly float maximum;

        public Vitality(float maximum)
        {
            this.maximum = maximum;
            value = maximum;
        }

        public float zo() { return value; }
        public void zp(float v) { value = System.Math.Max(0f, System.Math.Min(maximum, v)); }
        public float zm() { return maximum; }
    }

    readonly efk owner;
    readonly Vitality health;
    readonly Dictionary<DamageType, du2> resistances = new Dictionary<DamageType, du2>();
    int dodge, evasion, fortitude, resolve;

    public nw(efk owner, float maxHealth)
    {
        this.owner = owner;
        health = new Vitality(maxHealth);
    }

    /// <summary>The sheet these defences belong to.</summary>
    public efk a1()
    {
        return owner;
    }

    public IBoundVariable<float> q()
    {
        return health;
    }

    /// <summary>The resistances by damage type.</summary>
    public Dictionary<DamageType, du2> af()
    {
        return resistances;
    }

    public int v() { return dodge; }
    public int z() { return evasion; }
    public int ab() { return fortitude; }
    public int ae() { return resolve; }

    /// <summary>
    /// Takes a blow; what it did comes back. Each damage part of a hit is lessened by the
    /// resistance of its type (when resistances apply): the threshold first, then the fraction of
    /// the rest; what is left comes off health. A blow that empties health kills the owner.
    /// </summary>
    public cru a(cwt blow)
    {
        var result = new cru();
        if (blow == null || !blow.b || owner.p()) return result;
        foreach (var part in blow.f)
        {
            var amount = part.a();
            du2 resistance;
            if (blow.q && resistances.TryGetValue(part.b(), out resistance))
                amount = (int)System.Math.Round(System.Math.Max(0, amount - resistance.a()) * (1 - resistance.c()));
            if (amount <= 0) continue;
            result.a.Add(new csk(part.b(), amount));
            health.zp(health.zo() - amount);
        }
        if (health.zo() <= 0)
        {
            result.c = true;
            owner.a(blow, result, false);
        }
        return result;
    }
}
