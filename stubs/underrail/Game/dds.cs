/*
 * Stand-in for the game's type dds (not the real game): the binder the game reads its binary data
 * files with (world maps and the like).
 */
using System.Runtime.Serialization;
using Ouroboros.Common.Data;

public static class dds
{
    private static readonly SerializationBinder binder = new SaveGameSerializerBinder();

    public static SerializationBinder a() { return binder; }
}
