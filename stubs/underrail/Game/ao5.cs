/*
 * Stand-in for the game's type ao5 (not the real game): the quest registry, quests by id in the
 * static field a (declared as Quests and named a after the build, beside the methods a).
 */
using System.Collections.Generic;

public static class ao5
{
    /// <summary>The quests by id.</summary>
    [GameName("a")]
    public static Dictionary<string, eei> Quests = new Dictionary<string, eei>();

    /// <summary>The quest with that id, or null.</summary>
    public static eei a(string id)
    {
        eei quest;
        return id != null && Quests.TryGetValue(id, out quest) ? quest : null;
    }

    /// <summary>Adds a quest to the registry, with its journal text.</summary>
    public static void a(string group, string id, int xp, int oddityXp, string journalText)
    {
        Quests[id] = new eei(group, id, xp, oddityXp);
    }
}
