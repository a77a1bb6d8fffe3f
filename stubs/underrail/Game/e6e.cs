/*
 * Stand-in for the game's type e6e (not the real game): the binder between a save's type names and
 * the game's types. av3 finds a saved name's type, av5 gives the names a type is saved under.
 * Works' patcher sends both through FnaMode, so saves keep the stock game's names.
 */
using System;
using System.Runtime.Serialization;

public class e6e : SerializationBinder
{
    public override Type BindToType(string assemblyName, string typeName) => av3(assemblyName, typeName, true);

    public override void BindToName(Type serializedType, out string assemblyName, out string typeName) =>
        av5(serializedType, out assemblyName, out typeName, false);

    /// <summary>The type of a saved name: the game's own first, then by its assembly.</summary>
    public Type av3(string assemblyName, string typeName, bool throwOnError)
    {
        return typeof(e6e).Assembly.GetType(typeName) ?? Type.GetType(typeName + ", " + assemblyName, throwOnError);
    }

    /// <summary>The names a type is saved under; the assembly's simple name when <paramref name="shortName"/>.</summary>
    public void av5(Type type, out string assemblyName, out string typeName, bool shortName)
    {
        assemblyName = shortName ? type.Assembly.GetName().Name : type.Assembly.FullName;
        typeName = type.FullName;
    }
}
