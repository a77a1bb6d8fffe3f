/*
 * Stand-in for the game's type ajk (not the real game): a character file: the sheet, the game
 * version and date it was written with, the difficulty and the expansions, read and written whole
 * with the game's compressed serializer. The game names the reader a(string) and the writer
 * b(string) beside the fields a and b; they are declared under other names and renamed after the
 * build ([GameName]).
 */
using System;
using System.Collections.Generic;
using Ouroboros.Common.Data;
using TimelapseVertigo.Rules;

public class ajk
{
    public au2 a;
    public Version b;
    public DateTime c;
    public GameDifficulty d;
    public List<string> e;

    /// <summary>Reads a character file; null when it is not one.</summary>
    [GameName("a")]
    public static ajk ReadFile(string path)
    {
        try
        {
            return CompressedSerializer.DeserializeFromBinaryFileCompressed<object>(path, SaveGameSerializerBinder.Instance, true) as ajk;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Writes the file.</summary>
    [GameName("b")]
    public void WriteFile(string path)
    {
        CompressedSerializer.SerializeToBinaryFileCompressed(path, this, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, true);
    }
}
