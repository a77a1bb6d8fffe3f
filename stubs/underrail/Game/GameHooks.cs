/*
 * Stand-in for the game's GameHooks (not the real game): the readable way Works' Inventory asks
 * the game's service registry (bpo) for a service.
 */
public static class GameHooks
{
    public static T GetService<T>() where T : class => bpo.GetService<T>();
}
