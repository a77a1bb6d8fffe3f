/*
 * Stand-in for the game's type efk (not the real game): a character's sheet: name, bag, gear,
 * bonus list and rebuild (bl), under the game's names and the readable ones Works' Inventory uses
 * (it names it GameCharacter); id, level, faction, abilities, skills, feats, health and defense
 * (nw), effects (br5) and weapons (dcu). bl() rebuilds the values from the bases; an effective
 * value is its base, as the stand-in gives no bonus of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using TimelapseVertigo.Rules.Characters;

public class efk : EfkSheet
{
    /// <summary>The unique id.</summary>
    Guid m_c = Guid.NewGuid();
    readonly string id;
    int level = 1;
    string faction;
    bool passive;
    bool dead;
    bool inCombat;
    float sightRange = 10f;
    readonly nw defense;
    readonly br5 effects = new br5();
    readonly dcu weapons = new dcu();
    readonly FeatCollection feats = new FeatCollection();
    readonly StatCollection<Stat<int>> abilities;
    readonly StatCollection<csn> skills = new StatCollection<csn>(new csn[0], s => null);

    /// <summary>A sheet of the character template <paramref name="id"/> (null for none), every ability at 5 and 100 health.</summary>
    public efk(string id, string name)
    {
        this.id = id;
        Name = name;
        defense = new nw(this, 100f);
        abilities = new StatCollection<Stat<int>>(new[] { "Strength", "Dexterity", "Agility", "Constitution", "Perception", "Will", "Intelligence" }
            .Select(n => new Stat<int>(n, 5)), s => s.d());
    }

    /// <summary>The template id.</summary>
    public string ab() => id;

    /// <summary>The name shown.</summary>
    public string a0() => Name;

    public int q() => level;

    public string bm() => faction;
    public void e(string value) => faction = value;

    public bool bb() => passive;
    public void c(bool value) => passive = value;

    public bool p() => dead;

    /// <summary>Whether the character can act (is alive).</summary>
    public bool v() => !dead;

    public bool ap() => inCombat;

    /// <summary>Whether the character is on guard (in a fight).</summary>
    public bool aq() => inCombat;

    public Guid be() => m_c;
    public void b(Guid value) => m_c = value;

    /// <summary>Perception, as the detection value.</summary>
    public int z() => abilities.a("Perception").g();

    public float ay() => sightRange;

    public nw a6() => defense;
    public br5 a7() => effects;
    public dcu u() => weapons;
    public FeatCollection aj() => feats;
    public StatCollection<Stat<int>> BaseAbilities => abilities;
    public StatCollection<csn> bn() => skills;

    /// <summary>Gathers the feats' bonuses into the bonus list.</summary>
    public void ak()
    {
        base.z.Clear();
        foreach (var feat in feats)
            foreach (var bonus in feat.cy(this) ?? new System.Collections.Generic.List<d3e>())
                base.z.Add(new RequirementRestrictedElementContainer<d3e>(bonus, null, feat));
    }

    /// <summary>Rebuilds the effective values.</summary>
    protected override void Rebuild()
    {
        ak();
        foreach (var s in abilities) s.b(s.f());
    }

    /// <summary>Dies of a hit (null for none).</summary>
    internal void a(cwt hit, cru result, bool silent)
    {
        dead = true;
    }

    /// <summary>Kills the character outright.</summary>
    public void a(efk killer, cwt hit, bool silent) => a(hit, null, silent);
}
