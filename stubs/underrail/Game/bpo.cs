/*
 * Stand-in for the game's type bpo (not the real game): the game's service registry. The game
 * registers its services (the game object, the screen manager, the combat manager...) by type;
 * Works asks for them by type.
 */
using System;
using System.Collections.Generic;

public static class bpo
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    /// <summary>Registers a service under type T, in place of any registered before.</summary>
    public static void AddService<T>(T service) where T : class
    {
        lock (services) services[typeof(T)] = service;
    }

    /// <summary>The service registered under T (or one that is a T), or null.</summary>
    public static T GetService<T>() where T : class
    {
        lock (services)
        {
            object found;
            if (services.TryGetValue(typeof(T), out found)) return (T)found;
            foreach (var service in services.Values)
            {
                if (service is T) return (T)service;
            }
            return null;
        }
    }

    /// <summary>As GetService, but a missing service throws.</summary>
    public static T GetServiceOrThrow<T>() where T : class
    {
        var service = GetService<T>();
        if (service == null) throw new InvalidOperationException("No service of type " + typeof(T).Name + " is registered.");
        return service;
    }
}
