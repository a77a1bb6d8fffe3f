/*
 * Helpers that make type names written on modern .NET use the .NET Framework's BinaryFormatter
 * notation. Assembly picks the Framework assembly for a type. Name builds a bracketed full type
 * name from an assembly callback. Fix rewrites the assembly qualifiers already in a string.
 * Comparer and Read translate comparer names that differ between the runtimes, one for each
 * direction.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Translates type and assembly names between the .NET Framework's
    /// BinaryFormatter notation and that of modern .NET.
    /// </summary>
    public static class FrameworkNames
    {
        static readonly Assembly CoreLib = typeof(object).Assembly;
        const string StringComparerName = "System.Collections.Generic.GenericEqualityComparer`1[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]";
        const string ObjectEqualityComparer = "System.Collections.Generic.ObjectEqualityComparer`1";

        // A type name qualified with a System or Microsoft assembly and its version.
        static readonly Regex Modern = new Regex(@"([\w.`+]+), ((?:System|Microsoft)[\w.]*), Version=(\d+)\.[\d.]+, Culture=neutral, PublicKeyToken=(\w+)");

        // The Framework's equality comparers for enums not backed by Int32;
        // they are read as ObjectEqualityComparer<T>, the comparer's
        // arguments untouched.
        static readonly string[] FrameworkEnumComparers = new[]
        {
            "System.Collections.Generic.LongEnumEqualityComparer`1",
            "System.Collections.Generic.ShortEnumEqualityComparer`1",
            "System.Collections.Generic.SByteEnumEqualityComparer`1",
        };

        public static string Assembly(Type t)
        {
            if (!CoreCompat.Active) return null;

            // Arrays are reduced to their element type, so int[][] asks about int.
            for (; t.IsArray; t = t.GetElementType()) { }

            var declared = t.IsGenericType ? t.GetGenericTypeDefinition() : t;
            var forwarded = declared.GetCustomAttribute<TypeForwardedFromAttribute>();
            // A nested type without the attribute takes it from the nearest enclosing type that
            // has one.
            for (var d = declared.DeclaringType; forwarded == null && d != null; d = d.DeclaringType)
                forwarded = (d.IsGenericType ? d.GetGenericTypeDefinition() : d).GetCustomAttribute<TypeForwardedFromAttribute>();
            if (forwarded != null) return forwarded.AssemblyFullName;

            // Other core-library types are named mscorlib; anything else yields null.
            return declared.Assembly == CoreLib ? CoreCompat.Mscorlib : null;
        }

        public static string Name(Type t, Func<Type, string> assembly)
        {
            // Rank adds commas: a one-dimensional array gives Name[] and a rank-3 array gives
            // Name[,,].
            if (t.IsArray) return Name(t.GetElementType(), assembly) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            // Each argument gets its own brackets and its assembly from the callback:
            // Dictionary<string,int> becomes Dictionary`2[[System.String, A],[System.Int32, A]]
            // behind its namespace, with A the callback's result.
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
                return t.GetGenericTypeDefinition().FullName + "["
                     + string.Join(",", Array.ConvertAll(t.GetGenericArguments(), a => "[" + Name(a, assembly) + ", " + assembly(a) + "]")) + "]";
            return t.FullName;
        }

        /// <summary>
        /// In the first test &amp;&amp; binds tighter than ||, so the comma check applies only to
        /// the NonRandomized prefix, and StringEqualityComparer must match exactly. Enum comparers
        /// keep their suffix: LongEnumEqualityComparer`1[[T]] reads as
        /// ObjectEqualityComparer`1[[T]].
        /// </summary>
        public static string Read(string name)
        {
            // String comparers saved under other names are read as the
            // Framework's generic one.
            if (name == "System.Collections.Generic.StringEqualityComparer"
             || name.StartsWith("System.Collections.Generic.NonRandomizedStringEqualityComparer")
             && !name.Contains(",")) return StringComparerName;

            foreach (var fw in FrameworkEnumComparers)
                if (name.StartsWith(fw, StringComparison.Ordinal))
                    return ObjectEqualityComparer + name.Substring(fw.Length);

            return name;
        }

        // The other direction: the runtime's enum comparers written under
        // names the Framework knows. Those types are only reachable by
        // reflection.
        static readonly System.Type EnumComparerDef
            = typeof(System.Collections.Generic.Comparer<>).Assembly.GetType("System.Collections.Generic.EnumComparer`1");
        static readonly System.Type EnumEqualityComparerDef
            = typeof(System.Collections.Generic.EqualityComparer<>).Assembly.GetType("System.Collections.Generic.EnumEqualityComparer`1");

        public static string Comparer(Type type, string typeName)
        {
            // Missing names and non-generic types pass through unchanged.
            if (typeName == null || type == null || !type.IsGenericType) return typeName;
            var def = type.GetGenericTypeDefinition();
            // A name is rewritten only when it starts with the runtime definition's full name, so
            // any other naming the caller chose is left alone.
            if (def == EnumComparerDef && typeName.StartsWith(EnumComparerDef.FullName, StringComparison.Ordinal))
                return "System.Collections.Generic.ObjectComparer`1" + typeName.Substring(EnumComparerDef.FullName.Length);
            // The Framework's EnumEqualityComparer covers only Int32-backed
            // enums; any other is named ObjectEqualityComparer.
            if (def == EnumEqualityComparerDef && Enum.GetUnderlyingType(type.GetGenericArguments()[0]) != typeof(int)
             && typeName.StartsWith(EnumEqualityComparerDef.FullName, StringComparison.Ordinal))
                return ObjectEqualityComparer + typeName.Substring(EnumEqualityComparerDef.FullName.Length);
            return typeName;
        }

        /// <summary>
        /// Rewrites .NET 5+ System and Microsoft assembly names in a type
        /// name to the .NET Framework ones their types came from.
        /// </summary>
        public static string Fix(string name)
        {
            if (!CoreCompat.Active || name == null) return name;
            // Each System or Microsoft qualifier is replaced on its own, including those inside
            // generic argument brackets.
            return Modern.Replace(name, m =>
            {
                // Versions below 5 are Framework-era names and are kept as written.
                if (int.Parse(m.Groups[3].Value) < 5) return m.Value;
                var t = Type.GetType(m.Groups[1].Value + ", " + m.Groups[2].Value, false);
                var declared = t == null ? null : Assembly(t);
                // The type part is kept and only the assembly part changes; types that cannot be
                // resolved, or that have no Framework assembly, stay untouched.
                return declared == null ? m.Value : m.Groups[1].Value + ", " + declared;
            });
        }
    }
}
