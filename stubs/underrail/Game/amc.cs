/*
 * Stand-in for the game's type amc (not the real game): the character aspect of a creature's
 * entity. It reaches the creature's sheet (efk) through a provider, knows whether the creature is
 * the player, and carries the creature's own acts: experience, death, the trap scan and attacks.
 * It is hostile to another when either holds an attitude of unfriendly or worse toward the other's
 * faction (the player's is asp.a), as the game state's faction definitions or its own say.
 */
using System.Collections.Generic;
using System.Linq;
using TimelapseVertigo.Rules.Combat;

public class amc : Ouroboros.Common.Aspects.Aspect<c5x>
{
    static readonly System.Random dice = new System.Random();

    Ouroboros.Common.IProvider<efk> m_m;
    bool player;

    public amc(c5x owner, Ouroboros.Common.IProvider<efk> sheet) : base(owner)
    {
        m_m = sheet;
    }

    /// <summary>The creature's sheet, as the provider hands it out now.</summary>
    public efk aa()
    {
        return m_m == null ? null : m_m.Value;
    }

    /// <summary>Whether this creature is the player.</summary>
    public bool @as()
    {
        return player;
    }

    public void h(bool isPlayer)
    {
        player = isPlayer;
    }

    /// <summary>Lets go of the player's control of a borrowed body for a while (its file is written so).</summary>
    public void al()
    {
        player = false;
    }

    /// <summary>Takes the player's control of the borrowed body up again.</summary>
    public void w()
    {
        player = true;
    }

    /// <summary>Gives the creature experience, for a reason shown in the log.</summary>
    public void a(int amount, string reason)
    {
        var sheet = aa() as e3q;
        if (sheet != null) sheet.c(amount);
    }

    /// <summary>The creature dies (the blow is null for a scripted death): its sheet is dead and
    /// it leaves the fight it was in.</summary>
    public void a(cwt blow, bool quiet)
    {
        var sheet = aa();
        if (sheet == null) return;
        sheet.Dead();
        var fight = bpo.GetService<d02>() as crp;
        if (fight != null) fight.b(this);
    }

    /// <summary>Whether this creature and the other are hostile to each other.</summary>
    internal bool HostileTo(amc other)
    {
        return other != null && other != this && (Feels(this, other) || Feels(other, this));
    }

    static bool Feels(amc one, amc other)
    {
        var sheet = one.aa();
        var theirs = other.aa();
        if (sheet == null || theirs == null) return false;
        var game = bpo.GetService<cnk>();
        var state = game == null ? null : game.aqu();
        var felt = sheet.a(state == null ? null : state.ac(), other.@as() ? asp.a : theirs.bm());
        return felt == global::h.a || felt == global::h.b;
    }

    /// <summary>
    /// The creature looks for traps on these tiles: each trap it has not spotted yet whose detect
    /// difficulty its score (qw.a) reaches is spotted, and the player discovers it.
    /// </summary>
    public void a(List<ak1> tiles)
    {
        var sheet = aa();
        if (sheet == null || tiles == null) return;
        var who = ((cae)a8()).qe();
        var score = qw.a(sheet);
        foreach (var tile in tiles)
            foreach (var entity in tile.g().OfType<c5x>().ToList())
            {
                var trap = entity.GetAspect<b4h>() as ed2;
                if (trap == null || trap.spottedBy.Contains(who) || score < trap.c) continue;
                trap.spottedBy.Add(who);
                if (player) trap.a(a8(), false, false);
            }
    }

    /// <summary>
    /// Attacks another creature with the weapon in hand. Outside a fight, an attack on a hostile
    /// one starts a fight, the attacker's turn first. The blow hits by a roll against the hit
    /// chance (euf.a), with a roll in each of the weapon's damage ranges (bare hands: 1 to 3
    /// mechanical), naming the round loaded, and the target takes it. The blow made, or null when
    /// either side has no sheet.
    /// </summary>
    public cwt b(amc target)
    {
        var sheet = aa();
        var other = target == null ? null : target.aa();
        if (sheet == null || other == null) return null;
        var fight = bpo.GetService<d02>() as crp;
        if (fight != null && !fight.ahg() && HostileTo(target))
        {
            fight.ahn(this, false);
            fight.ahn(target, false);
        }
        var weapon = sheet.u().u();
        var blow = new cwt { b = dice.NextDouble() < euf.a(sheet, other, 0, 1, null).a, q = true, i = new ap9(sheet), ai = weapon };
        if (weapon != null && weapon.a() != null) blow.x = weapon.a().agj().a5();
        var ranges = weapon == null || weapon.fu() == null ? null : weapon.fu().l();
        if (ranges == null || ranges.Count == 0)
            blow.f.Add(new csk(DamageType.Mechanical, dice.Next(1, 4)));
        else
            foreach (var range in ranges)
                blow.f.Add(new csk(range.c(), dice.Next(range.a(), System.Math.Max(range.a(), range.b()) + 1)));
        other.a6().a(blow);
        return blow;
    }
}
