/*
 * Stand-in for the game's type efk (not the real game): a character's sheet: name, bag, gear,
 * bonus list and rebuild (bl), under the game's names and the readable ones Works' Inventory uses
 * (it names it GameCharacter); id, level, faction, abilities, skills, feats, health and defense
 * (nw), effects (br5) and weapons (dcu). Its skills are one of each of the game's skill types.
 * bl() rebuilds the values from the bases and the bonus list (its feats' and effects' bonuses,
 * and those Works adds). It also keeps its own variables (a8), its attitudes toward factions, its
 * specializations, and the bonuses registered from its effects.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Ouroboros.Common.Data;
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
    d8o flags;
    float sightRange = 10f;
    readonly nw defense;
    readonly br5 effects;
    readonly dcu weapons;
    readonly FeatCollection feats;
    readonly StatCollection<to> abilities;
    readonly PropertyCollection variables = new PropertyCollection();
    readonly Dictionary<string, h> attitudes = new Dictionary<string, h>();
    readonly StatCollection<csn> skills;
    readonly Dictionary<string, f> specializations = new Dictionary<string, f>();

    /// <summary>The game's skills: every skill type (csn) it declares with a parameterless constructor.</summary>
    static readonly Type[] SkillTypes = typeof(csn).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(csn)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToArray();

    /// <summary>A sheet of the character template <paramref name="id"/> (null for none), every ability at 5 and 100 health.</summary>
    public efk(string id, string name)
    {
        this.id = id;
        Name = name;
        defense = new nw(this, 100f);
        effects = new br5(this);
        weapons = new dcu(this);
        feats = new FeatCollection(this);
        abilities = new StatCollection<to>(this, new to[] { new d3m("Strength", 5), new cwu("Dexterity", 5), new dqg("Agility", 5),
            new axa("Constitution", 5), new eav("Perception", 5), new axr("Will", 5), new av8("Intelligence", 5) }, s => s.d());
        skills = new StatCollection<csn>(this, SkillTypes.Select(t => (csn)Activator.CreateInstance(t)), s => s.fh());
    }

    /// <summary>The template id.</summary>
    public string ab() => id;

    /// <summary>The name shown.</summary>
    public string a0() => Name;

    public int q() => level;

    /// <summary>Sets the level (a level-up does).</summary>
    protected void SetLevel(int value) => level = value;

    public string bm() => faction;
    public void e(string value) => faction = value;

    public bool bb() => passive;
    public void c(bool value) => passive = value;

    public bool p() => dead;

    /// <summary>Whether the sheet has all of these flags.</summary>
    public bool b(d8o flag) => (flags & flag) == flag;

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
    public StatCollection<to> BaseAbilities => abilities;
    public StatCollection<csn> bn() => skills;

    /// <summary>The specializations, by name.</summary>
    public Dictionary<string, f> ba() => specializations;

    /// <summary>The character's own variables.</summary>
    public PropertyCollection a8() => variables;

    /// <summary>Sets the character's own attitude toward a faction.</summary>
    public void a(string otherFaction, h attitude) => attitudes[otherFaction] = attitude;

    /// <summary>Clears the character's own attitude toward a faction.</summary>
    public void c(string otherFaction) => attitudes.Remove(otherFaction);

    /// <summary>
    /// How the character feels toward a faction: its own attitude when it has one, else what the
    /// faction definitions (the game state's ac(), null for none) give its faction toward that one,
    /// else neutral.
    /// </summary>
    public h a(Dictionary<string, Dictionary<string, h>> definitions, string otherFaction)
    {
        h found;
        Dictionary<string, h> ours;
        if (otherFaction != null && attitudes.TryGetValue(otherFaction, out found)) return found;
        if (definitions != null && faction != null && otherFaction != null && definitions.TryGetValue(faction, out ours) && ours.TryGetValue(otherFaction, out found)) return found;
        return h.c;
    }

    /// <summary>Puts these bonuses (an effect's) on the bonus list, from their source (null for none).</summary>
    public void a(IEnumerable<d3e> bonuses, object source, c6m granter)
    {
        foreach (var bonus in bonuses)
            base.z.Add(new RequirementRestrictedElementContainer<d3e>(bonus, null, source));
    }

    /// <summary>Takes these bonuses (an effect's) off the bonus list.</summary>
    public void a(IEnumerable<d3e> bonuses)
    {
        var gone = new HashSet<d3e>(bonuses);
        base.z.RemoveAll(c => gone.Contains(c.Element));
    }

    /// <summary>Gathers the feats' bonuses into the bonus list anew; the effects' stay.</summary>
    public void ak()
    {
        base.z.RemoveAll(c => c.Source is ai8);
        foreach (var feat in feats)
            foreach (var bonus in feat.cy(this) ?? new System.Collections.Generic.List<d3e>())
                base.z.Add(new RequirementRestrictedElementContainer<d3e>(bonus, null, feat));
    }

    /// <summary>
    /// Rebuilds the effective values: each ability is its base plus the bonus list's for it; each
    /// skill its base, the abilities that feed it (fi) and the skills that lend it synergy (fj,
    /// their bases) by their weights, plus the bonus list's for it.
    /// </summary>
    public override void bl()
    {
        ak();
        var list = base.z;
        Func<string, int> bonus = stat => list.Where(c => c.Element != null && c.Applies).Sum(c => c.Element.Adds(stat));
        foreach (var s in abilities) s.b(s.f() + bonus(s.d()));
        foreach (var s in skills)
        {
            double fed = s.fi().Sum(w => w.Value * (abilities.FirstOrDefault(a => w.Key.IsInstanceOfType(a))?.g() ?? 0))
                + s.fj().Sum(w => w.Value * (skills.FirstOrDefault(o => w.Key.IsInstanceOfType(o))?.f() ?? 0));
            s.b(s.f() + (int)Math.Round(fed) + bonus(s.fh()));
        }
    }

    /// <summary>Dies of a hit (null for none): the sheet is dead, and so is its creature in the zone played.</summary>
    internal void a(cwt hit, cru result, bool silent)
    {
        dead = true;
        var game = bpo.GetService<cnk>();
        var zone = game == null ? null : game.aqw();
        var creature = zone == null ? null : zone.j().SelectMany(x => x.d()).OfType<c5x>()
            .Select(x => x.GetAspect<amc>()).FirstOrDefault(x => x != null && x.aa() == this);
        if (creature != null) creature.a(hit, silent);
    }

    /// <summary>Marks the sheet dead (its creature has died).</summary>
    internal void Dead() => dead = true;

    /// <summary>Kills the character outright.</summary>
    public void a(efk killer, cwt hit, bool silent) => a(hit, null, silent);
}
