/*
 * Stand-in for the game's type cnt (not the real game): the video settings kept in config.dat:
 * the window size a and the "Sprite Target Mask" switch e. Each constructor stores the size
 * exactly as often as the Works display fix expects (one default in cnt(), one default and one
 * read in the serialization constructor, one read of it in GetObjectData).
 */
using System;
using System.Runtime.Serialization;
using TimelapseVertigo.Common.Settings;

[Serializable]
public class cnt : ISerializable
{
    /// <summary>The window size.</summary>
    public DisplayResolution a;

    /// <summary>Whether sprites are drawn through the target mask.</summary>
    public bool e;

    public cnt()
    {
        a = DisplayResolution._1920x1080;
    }

    protected cnt(SerializationInfo info, StreamingContext context)
    {
        a = DisplayResolution._1920x1080;
        foreach (SerializationEntry entry in info)
        {
            if (entry.Name == "Resolution") a = (DisplayResolution)info.GetValue("Resolution", typeof(DisplayResolution));
            else if (entry.Name == "SpriteTargetMask") e = info.GetBoolean("SpriteTargetMask");
        }
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        info.AddValue("Resolution", a);
        info.AddValue("SpriteTargetMask", e);
    }
}
