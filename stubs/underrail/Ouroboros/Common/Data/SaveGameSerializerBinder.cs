/*
 * Stand-in for the game's SaveGameSerializerBinder (not the real game): the binder saves are
 * written and read with (e6e's names: the game's own assembly first).
 */
using System;
using System.Runtime.Serialization;

namespace Ouroboros.Common.Data
{
    public class SaveGameSerializerBinder : e6e
    {
        public static readonly SaveGameSerializerBinder Instance = new SaveGameSerializerBinder();
    }
}
