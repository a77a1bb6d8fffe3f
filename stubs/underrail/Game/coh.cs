/*
 * Stand-in for the game's type coh (not the real game): one stack of an item, with the game's own
 * member names (agg, agh, agj, fy, qe, a, b) beside the readable ones Works' Item and Inventory
 * use (they name it coh).
 */
using Ouroboros.Common.Data;
using System;

public class coh
{
    bk3 definition;
    int stacks = 1;
    float conditionPoints;
    PropertyCollection state;

    public coh(bk3 definition)
    {
        this.definition = definition;
        conditionPoints = definition == null ? 0 : definition.ConditionPoints;
        ReferenceId = Guid.NewGuid();
    }

    /// <summary>A new stack of the item at a path (<c>currency\StygianCoin</c>), through the game's item factory; null for an unknown path.</summary>
    public static coh Create(string path) => ez2.a(path);

    public bk3 Definition => definition;

    /// <summary>The definition.</summary>
    public bk3 agj() => definition;

    /// <summary>How many items the stack holds.</summary>
    public int Stacks => stacks;

    public void SetStacks(int value) => stacks = value;

    /// <summary>The count.</summary>
    public int agg() => stacks;

    /// <summary>Sets the count.</summary>
    public void agh(int value) => stacks = value;

    /// <summary>This stack's own identity.</summary>
    public Guid ReferenceId { get; private set; }

    /// <summary>The stack's identity.</summary>
    public Guid qe() => ReferenceId;

    public bool Identified { get; set; }

    /// <summary>Whether the player has been shown the item.</summary>
    public bool Presented { get; set; }

    /// <summary>Sets whether the player has been shown the item.</summary>
    public void a(bool presented) => Presented = presented;

    /// <summary>Sets whether the item is identified.</summary>
    public void b(bool identified) => Identified = identified;

    /// <summary>A made-unique stack keeps to itself: bags never merge others into it.</summary>
    public bool Branded { get; private set; }

    public void MakeBranded() => Branded = true;

    /// <summary>The price of one item: the definition's value scaled by the item's condition.</summary>
    public int ItemPrice()
    {
        var value = definition == null ? 0 : definition.Value ?? 0;
        var max = MaximumConditionPoints;
        return (int)Math.Round(max > 0 && !definition.InfiniteItem ? value * conditionPoints / max : value);
    }

    /// <summary>The price of the whole stack.</summary>
    public int Price() => ItemPrice() * stacks;

    /// <summary>The weight of the whole stack.</summary>
    public double Weight => (definition == null ? 0 : definition.Weight) * stacks;

    public float MaximumConditionPoints => definition == null ? 0 : definition.ConditionPoints;

    public float GetConditionPoints() => conditionPoints;

    /// <summary>The stack's state bag, made on first use.</summary>
    public PropertyCollection StateCopy => state ?? (state = new PropertyCollection());

    /// <summary>
    /// A new stack of the same item carrying this one's count, flags, condition and a copy of its
    /// state, with an identity of its own.
    /// </summary>
    public coh Copy()
    {
        var copy = (coh)MemberwiseClone();
        copy.ReferenceId = Guid.NewGuid();
        copy.state = state == null ? null : state.Copy();
        return copy;
    }

    /// <summary>A copy of the stack (see Copy).</summary>
    public coh fy() => Copy();

}
