/*
 * Stand-in for the game's type cwp (not the real game): a blueprint, what can be crafted. Each
 * kind is a subclass with a parameterless constructor; its name, technical name (its id),
 * quality and category are public virtual properties, its component slots a dictionary by label
 * (b()). a(crafter, components) makes the craft: the components are checked (b(components)),
 * the item made (by) and the slots' counts taken from the components.
 */
using System.Collections.Generic;
using TimelapseVertigo.Rules.Crafting;

public abstract class cwp
{
    private readonly Dictionary<string, cgo> slots = new Dictionary<string, cgo>();

    public virtual string Name { get { return GetType().Name; } }
    public virtual string TechnicalName { get { return GetType().Name; } }
    public virtual cr1 Quality { get { return default(cr1); } }
    public virtual BlueprintCategory Category { get { return default(BlueprintCategory); } }

    /// <summary>The id.</summary>
    public string bu() { return TechnicalName; }

    /// <summary>The name.</summary>
    public string a() { return Name; }

    /// <summary>The category.</summary>
    public BlueprintCategory bx() { return Category; }

    /// <summary>What blueprints sort by: the technical name.</summary>
    public string bt() { return TechnicalName; }

    /// <summary>The component slots by label.</summary>
    public Dictionary<string, cgo> b() { return slots; }

    /// <summary>Whether the components fill the slots: every slot that may not stay empty holds enough of an item its filter (eh0) takes.</summary>
    public bool b(Dictionary<string, coh> components)
    {
        foreach (var kv in slots)
        {
            coh item = null;
            if (components != null) components.TryGetValue(kv.Key, out item);
            if (item == null)
            {
                if (kv.Value.b) continue;
                return false;
            }
            if (kv.Value.a != null && !kv.Value.a.ahb(item)) return false;
            if (item.agg() < System.Math.Max(1, kv.Value.d)) return false;
        }
        return true;
    }

    /// <summary>The skill levels the craft of these components needs, by skill name.</summary>
    public Dictionary<string, int> a(Dictionary<string, coh> components)
    {
        return new Dictionary<string, int>();
    }

    /// <summary>Crafts: the outcome with the item made and the components as the craft left them.</summary>
    public cfe a(efk crafter, Dictionary<string, coh> components)
    {
        var needs = a(components);
        if (!b(components)) return new cfe(false, null, components, needs);
        string error;
        coh made = by(crafter, components, out error);
        if (made == null) return new cfe(false, null, components, needs);
        foreach (var kv in components)
        {
            cgo slot;
            if (kv.Value != null && slots.TryGetValue(kv.Key, out slot)) kv.Value.agh(kv.Value.agg() - System.Math.Max(1, slot.d));
        }
        return new cfe(true, new List<coh> { made }, components, needs);
    }

    /// <summary>Makes the item from the components; null (with the reason) when it cannot.</summary>
    protected virtual coh by(efk crafter, Dictionary<string, coh> components, out string error)
    {
        error = "nothing to make";
        return null;
    }
}
