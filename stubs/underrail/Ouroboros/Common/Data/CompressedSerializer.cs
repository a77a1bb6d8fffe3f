/*
 * Stand-in for the game's CompressedSerializer (not the real game): writes an object graph to a
 * gzip-compressed file and reads it back. Every object is written as its type's name and its
 * instance fields (the base classes' included); strings, primitives, enums, decimal, DateTime and
 * Guid as text; arrays element by element; an object met again as a reference to the first, so
 * shared and circular references survive. Types are found again through the binder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Ouroboros.Common.Data
{
    public static class CompressedSerializer
    {
        const byte Null = 0, Ref = 1, Text = 2, Array = 3, Object = 4;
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

        static bool IsText(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid);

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
                w.Write(o is IFormattable f ? f.ToString(t == typeof(DateTime) ? "o" : null, CultureInfo.InvariantCulture) : o.ToString());
                return;
            }
            if (seen.TryGetValue(o, out var id)) { w.Write(Ref); w.Write(id); return; }
            seen[o] = seen.Count;
            if (o is System.Array a)
            {
                w.Write(Array); w.Write(t.GetElementType().AssemblyQualifiedName); w.Write(a.Length);
                foreach (var e in a) Write(w, e, binder, seen);
                return;
            }
            w.Write(Object); be3.a(w, t, binder);
            foreach (var f in AllFields(t)) Write(w, f.GetValue(o), binder, seen);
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
                        if (t.IsEnum) return Enum.Parse(t, s);
                        if (t == typeof(Guid)) return Guid.Parse(s);
                        if (t == typeof(DateTime)) return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                    }
                case Array:
                    {
                        var a = System.Array.CreateInstance(Type.GetType(r.ReadString(), true), r.ReadInt32());
                        seen.Add(a);
                        for (int i = 0; i < a.Length; i++) a.SetValue(Read(r, binder, seen), i);
                        return a;
                    }
                default:
                    {
                        var assembly = r.ReadString();
                        var t = binder.BindToType(assembly, r.ReadString());
                        var o = RuntimeHelpers.GetUninitializedObject(t);
                        seen.Add(o);
                        foreach (var f in AllFields(t)) f.SetValue(o, Read(r, binder, seen));
                        return o;
                    }
            }
        }
    }
}
