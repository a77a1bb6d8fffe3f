/*
 * Stand-in for the game's type bk3 (not the real game): an item definition. Its state is
 * under the readable names Works' Item uses (it names it ContentDefinition) and the game's own.
 *
 * LoadFromBinaryFile reads a definition file in the stand-in's plain text format: one
 * "Key=Value" a line, keys Class (WeaponDefinition, ClothingDefinition, ShieldDefinition,
 * ProgramDefinition, AmmoDefinition, CurrencyDefinition, ThrowableDefinition; none for a plain
 * item; when given it comes first), Code, Name, Description, Icon, Value, Weight, StackSize, Quality (Q0..Q3), Tier,
 * Infinite, Consumable, QuickSlot, Condition and Ability (a use tag, one line each). Blank lines
 * and lines starting with # are skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;

public class bk3
{
    /// <summary>The code the game files the item by (<c>currency.sc</c>).</summary>
    public string ItemCode { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    /// <summary>The price of one item; null when the item has none.</summary>
    public double? Value { get; set; }
    public double Weight { get; set; }
    /// <summary>How many fit in one stack.</summary>
    public int StackSize { get; set; } = 1;
    public ItemQuality ItemQuality { get; set; }
    public int ItemTier { get; set; }
    /// <summary>An infinite item never wears out.</summary>
    public bool InfiniteItem { get; set; }
    public bool IsConsumable { get; set; }
    /// <summary>Whether the item goes in a quick slot.</summary>
    public bool IsQuickSlot { get; set; }
    /// <summary>Condition points of a new item; 0 for things that do not wear.</summary>
    public float ConditionPoints { get; set; }
    /// <summary>What using the item does.</summary>
    public List<ItemAbilityInfo> AbilityInfo { get; set; } = new List<ItemAbilityInfo>();

    public string a5() => ItemCode;
    public void k(string code) => ItemCode = code;

    public string az() => Name;
    public void g(string name) => Name = name;

    public string a0() => Description;
    public void i(string description) => Description = description;

    public string a3() => Icon;
    public void f(string icon) => Icon = icon;

    public double? bf() => Value;
    public void b(double? value) => Value = value;

    public double a4() => Weight;
    public void h(double weight) => Weight = weight;

    public int be() => StackSize;
    public void f(int stackSize) => StackSize = stackSize;

    /// <summary>What using the item does.</summary>
    public System.Collections.Generic.List<ItemAbilityInfo> a2() => AbilityInfo;

    /// <summary>A copy of this definition, to be edited on its own.</summary>
    public bk3 tw()
    {
        var copy = (bk3)MemberwiseClone();
        copy.AbilityInfo = new System.Collections.Generic.List<ItemAbilityInfo>(AbilityInfo);
        return copy;
    }

    /// <summary>Reads a definition file (see the header for its format).</summary>
    public static T LoadFromBinaryFile<T>(string filePath) where T : bk3
    {
        bk3 d = null;
        var inv = CultureInfo.InvariantCulture;
        foreach (var raw in File.ReadAllLines(filePath))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var eq = line.IndexOf('=');
            if (eq < 0) throw new InvalidDataException(filePath + ": not a Key=Value line: " + line);
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            if (key == "Class")
            {
                var type = typeof(bk3).Assembly.GetType(value, true);
                d = (bk3)Activator.CreateInstance(type);
                continue;
            }
            if (d == null) d = typeof(T) == typeof(bk3) ? new bk3() : Activator.CreateInstance<T>();
            switch (key)
            {
                case "Code": d.ItemCode = value; break;
                case "Name": d.Name = value; break;
                case "Description": d.Description = value; break;
                case "Icon": d.Icon = value; break;
                case "Value": d.Value = double.Parse(value, inv); break;
                case "Weight": d.Weight = double.Parse(value, inv); break;
                case "StackSize": d.StackSize = int.Parse(value, inv); break;
                case "Quality": d.ItemQuality = (ItemQuality)Enum.Parse(typeof(ItemQuality), value, true); break;
                case "Tier": d.ItemTier = int.Parse(value, inv); break;
                case "Infinite": d.InfiniteItem = bool.Parse(value); break;
                case "Consumable": d.IsConsumable = bool.Parse(value); break;
                case "QuickSlot": d.IsQuickSlot = bool.Parse(value); break;
                case "Condition": d.ConditionPoints = float.Parse(value, inv); break;
                case "Ability": d.AbilityInfo.Add(new ItemAbilityInfo { Ability = new ItemAbility { UseTag = value } }); break;
                default: throw new InvalidDataException(filePath + ": unknown key " + key);
            }
        }
        if (d == null) d = typeof(T) == typeof(bk3) ? new bk3() : Activator.CreateInstance<T>();
        return (T)d;
    }
}
/// <summary>One use of an item.</summary>
public class ItemAbilityInfo
{
    public ItemAbility Ability { get; set; }

    /// <summary>The ability.</summary>
    public ItemAbility d() => Ability;
}

/// <summary>An item's use (an ability, c3n), told by its tag (<c>"heal"</c>).</summary>
public class ItemAbility : c3n
{
    public string UseTag { get; set; }
}

/// <summary>An item's quality; Q3 marks quest items.</summary>
public enum ItemQuality
{
    Q0,
    Q1,
    Q2,
    Q3,
}
