/*
 * Stand-in for the game's Stat<T> (not the real game): a named character value such as an
 * ability: d() its name, f() its base value, g() its value as the sheet's last rebuild left it,
 * a(v) sets the base, e() the sheet's stat list it belongs to (whose re() is the sheet).
 */
namespace TimelapseVertigo.Rules.Characters
{
    public class Stat<T> : StatCollection.IMember
    {
        readonly string name;
        protected T baseValue;
        protected T value;
        StatCollection owner;

        public Stat(string name, T baseValue)
        {
            this.name = name;
            this.baseValue = value = baseValue;
        }

        public string d() => name;

        /// <summary>The base value.</summary>
        public T f() => baseValue;

        /// <summary>The value with bonuses.</summary>
        public T g() => value;

        /// <summary>Sets the base value.</summary>
        public void a(T v) => baseValue = v;

        /// <summary>Sets the value with bonuses (the sheet's rebuild does).</summary>
        public void b(T v) => value = v;

        /// <summary>The stat list it belongs to; null before it is in one.</summary>
        public StatCollection e() => owner;

        void StatCollection.IMember.Join(StatCollection list) => owner = list;
    }
}
