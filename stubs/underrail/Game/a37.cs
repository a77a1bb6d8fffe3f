/*
 * Stand-in for the game's type a37 (not the real game): who can take part in a conversation:
 * a(area) gives the talk aspects (j7) of the entities in the area.
 */
using System.Collections.Generic;

public static class a37
{
    /// <summary>The talk aspects of the area's entities.</summary>
    public static IEnumerable<ble> a(aud area)
    {
        var actors = new List<ble>();
        foreach (var entity in area.d())
        {
            var actor = entity.GetAspect<j7>();
            if (actor != null) actors.Add(actor);
        }
        return actors;
    }
}
