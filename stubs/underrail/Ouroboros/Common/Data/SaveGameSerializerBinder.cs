/*
 * Stand-in for the game's SaveGameSerializerBinder (not the real game): turns the type names a
 * save holds back into types, looking in the game's own assembly first.
 */
using System;
using System.Runtime.Serialization;

namespace Ouroboros.Common.Data
{
    public class SaveGameSerializerBinder : SerializationBinder
    {
        public static readonly SaveGameSerializerBinder Instance = new SaveGameSerializerBinder();

        public override Type BindToType(string assemblyName, string typeName)
        {
            return typeof(SaveGameSerializerBinder).Assembly.GetType(typeName)
                ?? Type.GetType(typeName + ", " + assemblyName, true);
        }
    }
}
