/*
 * Stand-in for the game's type be3 (not the real game): the save formatter's type header, the
 * names it writes for an object's type: the binder's, or the type's own.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

public static class be3
{
    public static void a(BinaryWriter writer, Type type, SerializationBinder binder)
    {
        string assembly = null, name = null;
        if (binder != null) binder.BindToName(type, out assembly, out name);
        writer.Write(assembly ?? type.Assembly.FullName);
        writer.Write(name ?? type.FullName);
    }
}
