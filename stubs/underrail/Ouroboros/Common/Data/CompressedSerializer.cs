/*
 * Stand-in for the game's CompressedSerializer (not the real game): writes an object graph to a
 * gzip-compressed file and reads it back. Every object is written as its type's name and its
 * instance fields (the base classes' included); strings, primitives, enums, decimal, DateTime and
 * Guid as text, and types by their full names; a game type that serializes itself (ISerializable)
 * as the values its GetObjectData gives, read back through its serialization constructor; arrays
 * (of any rank) element by element; a
 * delegate as the methods it calls (by token) and their targets; an object met again as a
 * reference to the first, so shared and circular references survive. Types are found again
 * through the binder; an object is written with the fields of the type its saved name reads back
 * as. A dictionary read back is filled again from its pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Ouroboros.Common.Data
{
    public static class CompressedSerializer
    {
        const byte Null = 0, Ref = 1, Text = 2, Array = 3, Object = 4, Call = 5, Custom = 6;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static void SerializeToBinaryFileCompressed(string filePath, object graph, SerializationBinder binder, NameEncodeStrategyEnum names, bool writeDataModelVersion)
        {
            using (var file = File.Create(filePath))
            using (var zip = new GZipStream(file, CompressionLevel.Optimal))
            using (var w = new BinaryWriter(zip))
                Write(w, graph, binder, new Dictionary<object, int>(ReferenceEqualityComparer.Instance));
        }

        public static T DeserializeFromBinaryFileCompressed<T>(string filePath, SerializationBinder binder, bool tryToRetrieveDataModelVersion)
        {
            using (var file = File.OpenRead(filePath))
            using (var zip = new GZipStream(file, CompressionMode.Decompress))
            using (var r = new BinaryReader(zip))
                return (T)Read(r, binder, new List<object>());
        }

        static bool IsText(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid) || typeof(Type).IsAssignableFrom(t);

        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsNotSerialized) yield return f;
        }

        static void Write(BinaryWriter w, object o, SerializationBinder binder, Dictionary<object, int> seen)
        {
            if (o == null) { w.Write(Null); return; }
            var t = o.GetType();
            if (IsText(t))
            {
                w.Write(Text); w.Write(t.AssemblyQualifiedName);
                w.Write(o is Type type ? type.AssemblyQualifiedName
                    : o is IFormattable f ? f.ToString(t == typeof(DateTime) ? "o" : null, CultureInfo.InvariantCulture) : o.ToString());
                return;
            }
            if (seen.TryGetValue(o, out var id)) { w.Write(Ref); w.Write(id); return; }
            seen[o] = seen.Count;
            if (o is Delegate d)
            {
                w.Write(Call); w.Write(t.AssemblyQualifiedName);
                var calls = d.GetInvocationList();
                w.Write(calls.Length);
                foreach (var c in calls)
                {
                    w.Write(c.Method.DeclaringType.AssemblyQualifiedName); w.Write(c.Method.MetadataToken);
                    Write(w, c.Target, binder, seen);
                }
                return;
            }
            if (o is System.Array a)
            {
                w.Write(Array); w.Write(t.GetElementType().AssemblyQualifiedName); w.Write(a.Rank);
                for (int i = 0; i < a.Rank; i++) w.Write(a.GetLength(i));
                foreach (var e in a) Write(w, e, binder, seen);
                return;
            }
            if (o is ISerializable custom && t.Assembly == typeof(CompressedSerializer).Assembly)
            {
                var info = new SerializationInfo(t, new FormatterConverter());
                custom.GetObjectData(info, new StreamingContext(StreamingContextStates.All));
                w.Write(Custom); be3.a(w, t, binder); w.Write(info.MemberCount);
                foreach (SerializationEntry e in info) { w.Write(e.Name); Write(w, e.Value, binder, seen); }
                return;
            }
            w.Write(Object); be3.a(w, t, binder);
            var read = ReadBack(t, binder);
            foreach (var f in AllFields(read)) Write(w, read.IsInstanceOfType(o) ? f.GetValue(o) : null, binder, seen);
        }

        /// <summary>
        /// The type an object's header reads back as: the binder may save a type under another's
        /// name (.NET Framework's string comparer for .NET's own), and the fields written are that
        /// type's (empty where the object has none), so the reader finds the fields it expects.
        /// </summary>
        static Type ReadBack(Type t, SerializationBinder binder)
        {
            if (binder == null) return t;
            string assembly, name;
            binder.BindToName(t, out assembly, out name);
            return binder.BindToType(assembly ?? t.Assembly.FullName, name ?? t.FullName);
        }

        /// <summary>
        /// A dictionary read back is filled again from its pairs, as the formatter's read of one
        /// does: the hashes it was written with are not the ones its keys give in this run.
        /// </summary>
        static void Rehash(System.Collections.IDictionary map)
        {
            var pairs = new List<System.Collections.DictionaryEntry>();
            foreach (System.Collections.DictionaryEntry pair in map) pairs.Add(pair);
            map.Clear();
            foreach (var pair in pairs) map.Add(pair.Key, pair.Value);
        }

        static object Read(BinaryReader r, SerializationBinder binder, List<object> seen)
        {
            switch (r.ReadByte())
            {
                case Null: return null;
                case Ref: return seen[r.ReadInt32()];
                case Text:
                    {
                        var t = Type.GetType(r.ReadString(), true);
                        var s = r.ReadString();
                        if (t == typeof(string)) return s;
                        if (typeof(Type).IsAssignableFrom(t)) return Type.GetType(s, true);
                        if (t.IsEnum) return Enum.Parse(t, s);
                        if (t == typeof(Guid)) return Guid.Parse(s);
                        if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                    }
                case Array:
                    {
                        var element = Type.GetType(r.ReadString(), true);
                        var lengths = new int[r.ReadInt32()];
                        for (int i = 0; i < lengths.Length; i++) lengths[i] = r.ReadInt32();
                        var a = System.Array.CreateInstance(element, lengths);
                        seen.Add(a);
                        var at = new int[lengths.Length];
                        for (int i = 0; i < a.Length; i++)
                        {
                            for (int k = lengths.Length - 1, rest = i; k >= 0; k--) { at[k] = rest % lengths[k]; rest /= lengths[k]; }
                            a.SetValue(Read(r, binder, seen), at);
                        }
                        return a;
                    }
                case Call:
                    {
                        var t = Type.GetType(r.ReadString(), true);
                        int at = seen.Count, count = r.ReadInt32();
                        seen.Add(null);
                        Delegate d = null;
                        for (int i = 0; i < count; i++)
                        {
                            var declaring = Type.GetType(r.ReadString(), true);
                            int token = r.ReadInt32();
                            var method = declaring.GetMethods(Fields | BindingFlags.Static).First(m => m.MetadataToken == token);
                            var target = Read(r, binder, seen);
                            d = Delegate.Combine(d, method.IsStatic ? Delegate.CreateDelegate(t, method) : Delegate.CreateDelegate(t, target, method));
                        }
                        seen[at] = d;
                        return d;
                    }
                case Custom:
                    {
                        var assembly = r.ReadString();
                        var t = binder.BindToType(assembly, r.ReadString());
                        var o = RuntimeHelpers.GetUninitializedObject(t);
                        seen.Add(o);
                        var info = new SerializationInfo(t, new FormatterConverter());
                        for (int n = r.ReadInt32(); n > 0; n--) { var name = r.ReadString(); info.AddValue(name, Read(r, binder, seen)); }
                        t.GetConstructor(Fields, null, new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null)
                            .Invoke(o, new object[] { info, new StreamingContext(StreamingContextStates.All) });
                        return o;
                    }
                default:
                    {
                        var assembly = r.ReadString();
                        var t = binder.BindToType(assembly, r.ReadString());
                        var o = RuntimeHelpers.GetUninitializedObject(t);
                        seen.Add(o);
                        foreach (var f in AllFields(t)) f.SetValue(o, Read(r, binder, seen));
                        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) Rehash((System.Collections.IDictionary)o);
                        return o;
                    }
            }
        }
    }
}
