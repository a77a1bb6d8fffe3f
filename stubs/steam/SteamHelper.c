/*
 * Stand-in for SteamHelper.dll (not Steam): the SteamHelper_* exports UnderrailSteamHost calls,
 * answered from this process's own state: whether Steam was started, the achievements set and
 * the stats counted. Built with gcc into a shared object under the name SteamHelper.dll.
 * Booleans are returned as int, as the callers' default marshalling reads them.
 */
#include <stdlib.h>
#include <string.h>

#define MAX_NAMES 256

static int started;
static char *achievements[MAX_NAMES];
static int achievement_count;
static char *stat_names[MAX_NAMES];
static int stat_values[MAX_NAMES];
static int stat_count;

static int find(char **names, int count, const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0) return i;
    return -1;
}

int SteamHelper_InitSteam(void)
{
    started = 1;
    return 1;
}

void SteamHelper_ShutdownSteam(void)
{
    started = 0;
}

int SteamHelper_SetAchievement(const char *name)
{
    if (!started || name == NULL) return 0;
    if (find(achievements, achievement_count, name) < 0)
    {
        if (achievement_count == MAX_NAMES) return 0;
        achievements[achievement_count++] = strdup(name);
    }
    return 1;
}

int SteamHelper_ClearAchievement(const char *name)
{
    if (!started || name == NULL) return 0;
    int at = find(achievements, achievement_count, name);
    if (at >= 0)
    {
        free(achievements[at]);
        achievements[at] = achievements[--achievement_count];
    }
    return 1;
}

int SteamHelper_IncrementStat(const char *name)
{
    if (!started || name == NULL) return 0;
    int at = find(stat_names, stat_count, name);
    if (at < 0)
    {
        if (stat_count == MAX_NAMES) return 0;
        at = stat_count++;
        stat_names[at] = strdup(name);
        stat_values[at] = 0;
    }
    return ++stat_values[at];
}

int SteamHelper_ResetAllStats(int achievementsToo)
{
    if (!started) return 0;
    for (int i = 0; i < stat_count; i++) stat_values[i] = 0;
    if (achievementsToo)
    {
        for (int i = 0; i < achievement_count; i++) free(achievements[i]);
        achievement_count = 0;
    }
    return 1;
}

/* Steam sets SteamDeck=1 in the environment of games it starts on a Steam Deck. */
int SteamHelper_IsOnSteamDeck(void)
{
    const char *deck = getenv("SteamDeck");
    return deck != NULL && strcmp(deck, "1") == 0;
}

/* This library is a native shared object, so the process running it isn't under Wine. */
int SteamHelper_IsRunningOnWine(void)
{
    return 0;
}

/* The on-screen keyboard needs Steam running. */
int SteamHelper_ShowKeyboard(int x, int y, int width, int height)
{
    return started && width > 0 && height > 0;
}
