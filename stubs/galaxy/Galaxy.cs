/*
 * Stand-in for the GOG Galaxy C# wrapper (not GOG's): the calls UnderrailSteamHost makes. It keeps
 * the signed-in state, achievements and stats in memory. Sign-in and the stats request are
 * answered through the registered global listeners on the next ProcessData, as callbacks are.
 */
using System;
using System.Collections.Generic;

namespace Galaxy.Api
{
    public sealed class InitParams
    {
        public readonly string ClientID, ClientSecret;

        public InitParams(string clientID, string clientSecret)
        {
            ClientID = clientID;
            ClientSecret = clientSecret;
        }
    }

    public sealed class GalaxyID
    {
        public readonly ulong Value;

        public GalaxyID(ulong value) { Value = value; }
    }

    public static class GalaxyInstance
    {
        internal static InitParams Started;
        internal static readonly List<Action> Pending = new List<Action>();
        internal static readonly List<GlobalAuthListener> AuthListeners = new List<GlobalAuthListener>();
        internal static readonly List<GlobalUserStatsAndAchievementsRetrieveListener> StatsListeners = new List<GlobalUserStatsAndAchievementsRetrieveListener>();
        static readonly IUser user = new IUser();
        static readonly IStats stats = new IStats();

        public static void Init(InitParams initParams)
        {
            if (initParams == null || string.IsNullOrEmpty(initParams.ClientID) || string.IsNullOrEmpty(initParams.ClientSecret))
                throw new ArgumentException("client id and secret are needed");
            Started = initParams;
        }

        public static IUser User() { return Running(user); }

        public static IStats Stats() { return Running(stats); }

        static T Running<T>(T api)
        {
            if (Started == null) throw new InvalidOperationException("Galaxy isn't initialised");
            return api;
        }

        // Delivers the callbacks queued since the last call.
        public static void ProcessData()
        {
            List<Action> now;
            lock (Pending) { now = new List<Action>(Pending); Pending.Clear(); }
            foreach (var callback in now) callback();
        }

        /// <summary>
        /// The unloadModule argument is ignored here, whereas the real wrapper unloads its native
        /// module when it is true.
        /// </summary>
        public static void Shutdown(bool unloadModule)
        {
            Started = null;
            user.SignedIn = null;
            lock (Pending) Pending.Clear();
        }

        internal static void Queue(Action callback)
        {
            lock (Pending) Pending.Add(callback);
        }
    }

    public sealed class IUser
    {
        internal GalaxyID SignedIn;

        public void SignInGalaxy()
        {
            // The stand-in signs in the user of this client id at once.
            SignedIn = new GalaxyID((ulong)GalaxyInstance.Started.ClientID.GetHashCode() & 0xFFFFFFFF);
            // Sign-in always succeeds here, so the auth listeners only ever hear OnAuthSuccess and
            // never OnAuthFailure or OnAuthLost, unlike Galaxy, which can report a failure such as
            // having no network. Likewise, RequestUserStatsAndAchievements never reports a
            // retrieve failure.
            GalaxyInstance.Queue(() => { foreach (var l in GalaxyInstance.AuthListeners.ToArray()) l.OnAuthSuccess(); });
        }

        internal GalaxyID Current()
        {
            if (SignedIn == null) throw new InvalidOperationException("not signed in");
            return SignedIn;
        }
    }

    public sealed class IStats
    {
        readonly HashSet<string> achievements = new HashSet<string>();
        readonly Dictionary<string, int> stats = new Dictionary<string, int>();
        bool retrieved;

        public void RequestUserStatsAndAchievements()
        {
            var user = GalaxyInstance.User().Current();
            retrieved = true;
            GalaxyInstance.Queue(() => { foreach (var l in GalaxyInstance.StatsListeners.ToArray()) l.OnUserStatsAndAchievementsRetrieveSuccess(user); });
        }

        void Ready()
        {
            GalaxyInstance.User().Current();
            if (!retrieved) throw new InvalidOperationException("stats and achievements not retrieved");
        }

        public void SetAchievement(string name) { Ready(); achievements.Add(name); }

        public void ClearAchievement(string name) { Ready(); achievements.Remove(name); }

        public int GetStatInt(string name) { Ready(); int v; return stats.TryGetValue(name, out v) ? v : 0; }

        public void SetStatInt(string name, int value) { Ready(); stats[name] = value; }

        public void ResetStatsAndAchievements() { Ready(); achievements.Clear(); stats.Clear(); }

        // The stand-in keeps everything in memory: storing only checks that it may.
        public void StoreStatsAndAchievements() { Ready(); }
    }

    public abstract class IAuthListener
    {
        public enum FailureReason { FAILURE_REASON_UNDEFINED, FAILURE_REASON_GALAXY_SERVICE_NOT_AVAILABLE, FAILURE_REASON_NO_NETWORK }
    }

    public abstract class GlobalAuthListener : IAuthListener
    {
        protected GlobalAuthListener() { GalaxyInstance.AuthListeners.Add(this); }

        public abstract void OnAuthSuccess();
        public abstract void OnAuthFailure(FailureReason reason);
        public abstract void OnAuthLost();
    }

    public abstract class IUserStatsAndAchievementsRetrieveListener
    {
        public enum FailureReason { FAILURE_REASON_UNDEFINED, FAILURE_REASON_CONNECTION_FAILURE }
    }

    public abstract class GlobalUserStatsAndAchievementsRetrieveListener : IUserStatsAndAchievementsRetrieveListener
    {
        protected GlobalUserStatsAndAchievementsRetrieveListener() { GalaxyInstance.StatsListeners.Add(this); }

        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID user);
        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID user, FailureReason reason);
    }
}
