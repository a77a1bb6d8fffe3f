/*
 * Routes popups and messages for the acting player to one set of screens registered by a mod.
 * SetProvider stores the screens together with the registering mod's id, and only that id can take
 * them off again, through SetProvider with null or through Forget. Route, RouteMessage and
 * ActingIsRemote each read Party.Acting and the provider once and return false when either is
 * missing. They also turn an exception from the screens into false, logging it for popups and
 * messages. RemotePopup carries what a popup shows, and its setters are internal.
 */
using System;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// A popup to be shown on the acting player's screen.
    /// </summary>
    public sealed class RemotePopup
    {
        /// <summary>What the popup is for.</summary>
        public PopupKind Kind { get; internal set; }

        /// <summary>The popup's title.</summary>
        public string Title { get; internal set; }

        /// <summary>The popup's text.</summary>
        public string Text { get; internal set; }

        /// <summary>The initial value of the popup's input.</summary>
        public string Initial { get; internal set; }

        /// <summary>The lowest value an entry may have.</summary>
        public int Min { get; internal set; }

        /// <summary>The highest value an entry may have.</summary>
        public int Max { get; internal set; }

        /// <summary>The texts of the popup's buttons.</summary>
        public string[] Buttons { get; internal set; }

        /// <summary>What an entry may be besides what the other settings allow.</summary>
        public string AlsoAllow { get; internal set; }
    }

    /// <summary>
    /// Screens a mod can register in the acting player's place, which popups and messages are routed to.
    /// </summary>
    public static class PlayerScreens
    {
        /// <summary>
        /// Volatile so every thread reads the latest screens; each caller copies it into a local
        /// once, so the null check and the call use the same object.
        /// </summary>
        private static volatile IPlayerScreens provider;
        private static string providerBy;

        /// <summary>
        /// The registered screens, or null.
        /// </summary>
        public static IPlayerScreens Provider { get { return provider; } }

        /// <summary>
        /// Registers a mod's screens, replacing another mod's; null takes them off again, but only for the mod that registered them.
        /// </summary>
        public static void SetProvider(WorksMod mod, IPlayerScreens screens)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            // Null from a mod that did not register the screens changes nothing: if A registered
            // and B passes null, A's screens stay. Ids compare ignoring case.
            if (screens == null) { if (providerBy != null && string.Equals(providerBy, mod.Id, StringComparison.OrdinalIgnoreCase)) { provider = null; providerBy = null; } return; }
            // A mod registering again, under any case of its id, replaces its own screens without
            // a log line.
            if (providerBy != null && !string.Equals(providerBy, mod.Id, StringComparison.OrdinalIgnoreCase)) Log.Write("player screens: " + mod.Id + " replaces " + providerBy + "'s");
            provider = screens;
            providerBy = mod.Id;
        }

        /// <summary>
        /// When a mod is taken off, its screens are taken off too.
        /// </summary>
        internal static void Forget(string mod)
        {
            // Case is ignored, as in SetProvider.
            if (providerBy != null && string.Equals(providerBy, mod, StringComparison.OrdinalIgnoreCase)) { provider = null; providerBy = null; }
        }

        /// <summary>
        /// Shows a popup on the acting player's screens, the answer given back as that player: true when the screens took it.
        /// </summary>
        internal static bool Route(RemotePopup popup, Action<string> answer)
        {
            Character who = Party.Acting;
            IPlayerScreens screens = Provider;
            if (who == null || screens == null) return false;
            // who is captured now, so the answer runs as the player who was acting when the popup
            // was routed, even if another player acts by the time it comes; the screens' own
            // return value says whether they took the popup.
            try { return screens.Popup(who, popup, text => Party.As(who, delegate { answer(text); })); }
            catch (Exception e) { Log.Warn("player screens: " + e.Message); return false; }
        }

        /// <summary>
        /// True when the registered screens say the acting player is remote; false on any error.
        /// </summary>
        internal static bool ActingIsRemote
        {
            get
            {
                Character who = Party.Acting;
                IPlayerScreens screens = Provider;
                // The screens are asked only when both a player and screens are present; any
                // exception counts as not remote and is not logged.
                try { return who != null && screens != null && screens.IsRemote(who); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Shows a message on the acting player's screens: true when the screens took it.
        /// </summary>
        internal static bool RouteMessage(string text, Color color)
        {
            Character who = Party.Acting;
            IPlayerScreens screens = Provider;
            if (who == null || screens == null) return false;
            // The screens' own return value is passed on; unlike ActingIsRemote, failures here are
            // logged.
            try { return screens.Message(who, text, color); }
            catch (Exception e) { Log.Warn("player screens: " + e.Message); return false; }
        }
    }
}
