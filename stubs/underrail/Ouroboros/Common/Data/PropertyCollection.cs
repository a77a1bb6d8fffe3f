/*
 * Stand-in for the game's PropertyCollection (not the real game): a bag of named values, the
 * store behind game and zone variables and an item's state. Names are kept in insertion order.
 */
using System.Collections.Generic;

namespace Ouroboros.Common.Data
{
    public class PropertyCollection
    {
        readonly List<Property> properties = new List<Property>();

        /// <summary>Every named value held.</summary>
        public IEnumerable<Property> Properties => properties;

        Property Find(string name) => properties.Find(p => p.Name == name);

        public bool HasProperty(string name) => name != null && Find(name) != null;

        /// <summary>The value under the name, or null when none is set.</summary>
        public object GetPropertyValue(string name) => Find(name)?.Value;

        /// <summary>The value under the name when it holds a T, else <paramref name="fallback"/>.</summary>
        public T? GetPrimitivePropertyValue<T>(string name, T fallback) where T : struct
            => GetPropertyValue(name) is T v ? v : fallback;

        public void RemoveProperty(string name) => properties.RemoveAll(p => p.Name == name);

        /// <summary>Reads a value (null when unset) or sets it, replacing an earlier one.</summary>
        public object this[string name]
        {
            get => GetPropertyValue(name);
            set
            {
                var p = Find(name);
                if (p == null) properties.Add(new Property(name, value));
                else p.Value = value;
            }
        }

        /// <summary>A copy holding the same names and values.</summary>
        public PropertyCollection Copy()
        {
            var copy = new PropertyCollection();
            foreach (var p in properties) copy.properties.Add(new Property(p.Name, p.Value));
            return copy;
        }
    }

    /// <summary>One named value of a <see cref="PropertyCollection"/>.</summary>
    public class Property
    {
        public Property(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }
}
