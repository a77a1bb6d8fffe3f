using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnderRailWorks
{
	/// <summary>
	/// Internet games through the bridge DLL: Steam's servers in the real game, a folder of files in the tests.
	/// Both work the same way underneath: one player hosts a lobby, others join, and messages go from player to player.
	/// </summary>
	public static class Online
	{
		// Anything bigger than this is cut into pieces here and joined there.
		private const int Part = 256 * 1024;
		private static string service;
		private static string myId, myName;
		private static double askTimer;
		private static double pollTimer;
		private static bool pending, used;
		private static readonly Dictionary<string, MemoryStream> partial = new Dictionary<string, MemoryStream>();

		/// Fires once we have made a lobby.
		public static readonly Hook<Action<OnlineLobby>> Hosted = new Hook<Action<OnlineLobby>>("Online.Hosted");
		/// Fires once we have joined a lobby.
		public static readonly Hook<Action<OnlineLobby>> Entered = new Hook<Action<OnlineLobby>>("Online.Entered");
		// Fires when something refused us.
		public static readonly Hook<Action<OnlineFailure>> Failed = new Hook<Action<OnlineFailure>>("Online.Failed");
		// Fires for each other player who joins the lobby.
		public static readonly Hook<Action<OnlineMember>> MemberJoined = new Hook<Action<OnlineMember>>("Online.MemberJoined");
		// Fires when another player leaves. Anything they sent that never arrived whole is already dropped.
		public static readonly Hook<Action<OnlineMember>> MemberLeft = new Hook<Action<OnlineMember>>("Online.MemberLeft");
		// Fires once for every reassembled message, in send order.
		public static readonly Hook<Action<OnlineMessage>> Received = new Hook<Action<OnlineMessage>>("Online.Received");
		/// We accepted an invite, or the game was started to join a lobby.
		public static readonly Hook<Action<OnlineLobby>> InviteAccepted = new Hook<Action<OnlineLobby>>("Online.InviteAccepted");
		private static readonly Dictionary<string, string> memberNames = new Dictionary<string, string>();
		private static string launchLobby;
		private static bool launchChecked;

		/// What serves games right now: "Steam" or "Test store".
		public static string Service { get { Ask(); return service; } }
		public static bool Available { get { return Service != null; } }
		public static string MyId { get { Ask(); return myId; } }
		public static string MyName { get { Ask(); return myName; } }

		/// The lobby we are in, or null.
		public static string Lobby { get; private set; }
		/// Who is serving the lobby we are in.
		public static string LobbyOwner { get; private set; }
		/// We made the lobby we are in.
		public static bool IsHosting { get { return Lobby != null && LobbyOwner == myId; } }

		/// Asks for an answer right now instead of waiting out the ten-second retry.
		/// Returns true once something serves games.
		public static bool CheckNow()
		{
			if (service == null)
			{
				askTimer = 0;
				Ask();
			}
			return service != null;
		}

		/// Asks the bridge who we are and what serves games.
		private static void Ask()	// checked again every ten seconds or so - a user can open Steam at any time
		{
			used = true;
			if (service != null || askTimer > 0) return;
			askTimer = 10;
			string reply = Store.Call("NetInfo");
			string[] part = (reply ?? string.Empty).Split(' ');
			if (part.Length != 3) return;
			if (part[0] != "steam" && part[0] != "test") return;
			service = part[0] == "steam" ? "Steam" : "Test store";
			myId = part[1];
			myName = Text(part[2]);
			Internal.Log.Write("online: " + service + " as " + myName);
		}
		private static string Text(string b64)
		{
			try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
			catch { return string.Empty; }
		}

		// --- Lobbies: Host serves a game; Join fails if that game is gone ---
		/// Asks for a game of this size. The answer comes through <see cref="Hosted"/> or Failed.
		public static bool Host(int maxMembers)
		{
			if (!Available) return false;
			Lobby = null; LobbyOwner = null; partial.Clear();
			pending = Store.Call("NetHost " + Math.Max(2, maxMembers)) == "1";
			return pending;
		}
		public static bool Join(string lobby)
		{
			if (!Available || string.IsNullOrEmpty(lobby)) return false;
			Lobby = null; LobbyOwner = null; partial.Clear();
			pending = Store.Call("NetJoin " + lobby) == "1";
			return pending;
		}
		public static void Leave()
		{
			if (service == null) return;
			if (Lobby != null || pending) Store.Call("NetLeave");
			Lobby = null; LobbyOwner = null; pending = false; partial.Clear();
		}

		// --- Messages: any size, to one member at a time ---
		/// Sends to one member, given by id. False if we are not in a lobby or a piece could not be sent.
		public static bool Send(string to, byte[] data)
		{
			if (Lobby == null || string.IsNullOrEmpty(to) || data == null) return false;
			int done = 0;
			do
			{
				int n = Math.Min(Part, data.Length - done);
				byte[] chunk = new byte[n + 1];				// a flag in front: last piece or not
				chunk[0] = done + n >= data.Length ? (byte)1 : (byte)0;
				Buffer.BlockCopy(data, done, chunk, 1, n);
				if (Store.Call("NetSend " + to + " " + Convert.ToBase64String(chunk)) != "1") return false;
				done += n;
			}
			while (done < data.Length);
			return true;
		}

		/// Everyone in our lobby, including us.
		public static IList<OnlinePlayer> Members()
		{
			return Players(Lobby == null ? null : Store.Call("NetMembers"));
		}

		/// Friends who are hosting, each with their lobby.
		public static IList<OnlinePlayer> FriendsHosting()
		{
			return Players(Available ? Store.Call("NetFriends") : null);
		}

		/// Opens the dialog for inviting friends into our lobby.
		public static bool OpenInviteDialog()
		{
			return Lobby != null && Store.Call("NetInvite") == "1";
		}
		/// Steam's own friends list.
		public static bool OpenFriends()
		{
			return Available && Store.Call("NetOverlay Friends") == "1";
		}

		private static List<OnlinePlayer> Players(string reply)
		{
			List<OnlinePlayer> list = new List<OnlinePlayer>();
			foreach (string part in (reply ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] p = part.Split(',');
				if (p.Length >= 2) list.Add(new OnlinePlayer { Id = p[0], Name = Text(p[1]), Lobby = p.Length > 2 ? p[2] : null });
			}
			return list;
		}

		/// Polls the service for events, once anything uses online play.
		internal static void Tick(double seconds)
		{
			if (!used)
			{
				if (!Hosted.Any && !Entered.Any && !Failed.Any && !MemberJoined.Any && !MemberLeft.Any
					&& !Received.Any && !InviteAccepted.Any) return;
				used = true;
			}
			askTimer -= seconds;
			if (!launchChecked)		// a clicked Join brings the window up with the lobby on the command line
			{
				launchChecked = true;
				string[] args = Environment.GetCommandLineArgs();
				int at = Array.IndexOf(args, "+connect_lobby");
				if (at >= 0 && at + 1 < args.Length) { launchLobby = args[at + 1]; Internal.Log.Write("online: started for lobby " + launchLobby); }
			}
			// Once we are on the main menu with no game running.
			if (launchLobby != null && Hud.Current == null && Internal.UiPopups.Screen() is a8k
				&& Available && InviteAccepted.Any)
			{
				var l = new OnlineLobby { Lobby = launchLobby };
				launchLobby = null;
				InviteAccepted.Run(h => h(l));
			}
			if (service == null) { Ask(); if (service == null) return; }
			if (Lobby == null && !pending && (pollTimer -= seconds) > 0) return;
			pollTimer = 1;
			string batch = Store.Call("NetPoll");
			if (string.IsNullOrEmpty(batch)) return;
			foreach (string ev in batch.Split(' '))
			{
				string[] p = ev.Split(',');
				try { Handle(p); }
				catch (Exception ex) { Internal.Log.Warn("online: " + p[0] + ": " + ex.Message); }
			}
		}
		private static void Handle(string[] p)
		{
			switch (p[0])
			{
				case "hosted":
					pending = false; Lobby = p[1]; LobbyOwner = myId;
					Internal.Log.Write("online: hosting lobby " + Lobby);
					if (Hosted.Any) { var lobby = new OnlineLobby { Lobby = p[1], Owner = myId }; Hosted.Run(h => h(lobby)); }
					break;
				case "entered":
					pending = false; Lobby = p[1]; LobbyOwner = p[2];
					Internal.Log.Write("online: in lobby " + Lobby + " (host " + LobbyOwner + ")");
					if (Entered.Any) { var lobby = new OnlineLobby { Lobby = p[1], Owner = p[2] }; Entered.Run(h => h(lobby)); }
					break;
				case "failed":
					string reason = p.Length > 2 ? Text(p[2]) : string.Empty;
					Internal.Log.Write("online: " + p[1] + " failed: " + reason);
					if (p[1] == "host" || p[1] == "join") pending = false;
					if (Failed.Any) { var f = new OnlineFailure { Step = p[1], Reason = reason }; Failed.Run(h => h(f)); }
					break;
				case "joined":
					var who = new OnlinePlayer { Id = p[1], Name = p.Length > 2 ? Text(p[2]) : p[1] };
					memberNames[who.Id] = who.Name;
					if (who.Id != myId && MemberJoined.Any) { var m = new OnlineMember { Player = who }; MemberJoined.Run(h => h(m)); }
					break;
				case "left":
					partial.Remove(p[1]);														// anything they sent that never arrived whole
					string name; if (!memberNames.TryGetValue(p[1], out name)) name = p[1];
					memberNames.Remove(p[1]);
					if (p[1] != myId && MemberLeft.Any) { var m = new OnlineMember { Player = new OnlinePlayer { Id = p[1], Name = name, Lobby = Lobby } }; MemberLeft.Run(h => h(m)); }
					if (p[1] != myId && p[1] == LobbyOwner) { Internal.Log.Write("online: the host left lobby " + Lobby); Lobby = null; LobbyOwner = null; partial.Clear(); }	// the lobby went with its host
					break;
				case "data":
					byte[] bytes = Convert.FromBase64String(p[2]);
					if (bytes.Length == 0) return;
					MemoryStream part;
					if (!partial.TryGetValue(p[1], out part)) partial[p[1]] = part = new MemoryStream();
					part.Write(bytes, 1, bytes.Length - 1);
					if (bytes[0] != 1) return;													// more of this message is on its way
					partial.Remove(p[1]);
					byte[] whole = part.ToArray();
					if (Received.Any) { var m = new OnlineMessage { From = p[1], Data = whole }; Received.Run(h => h(m)); }
					break;
				case "invite":
					Internal.Log.Write("online: invite to lobby " + p[1]);
					if (InviteAccepted.Any) { var lobby = new OnlineLobby { Lobby = p[1] }; InviteAccepted.Run(h => h(lobby)); }
					break;
			}
		}
	}

	/// Sends commands to the bridge DLL, or to a test folder when one is set.
	internal static class Store
	{
		// When set, several copies of the game share a folder of files instead of Steam, for testing.
		private static readonly string folder = Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_STORE");
		internal static string Call(string command)
		{
			return string.IsNullOrEmpty(folder) ? Internal.SteamBridge.Call(command) : TestStore.Call(folder, command);
		}
	}

	/// The same service out of a folder: one directory per lobby, one file per member and per waiting message.
	/// A message lands under a name sorting by send time, which keeps messages in the order they were sent.
	internal static class TestStore
	{
		private static readonly string me = ((ulong)new System.Random().Next(1, 2147483647) * 1000UL
			+ (ulong)System.Diagnostics.Process.GetCurrentProcess().Id).ToString();	// a random number joined with the process id
		private static string myName;
		private static string lobby, owner;
		private static HashSet<string> known = new HashSet<string>();		// everyone we have seen in the lobby
		private static readonly List<string> pendingEvents = new List<string>();	// reported once through the next poll, before the lobby state
		private static long seq;
		internal static string Call(string root, string line)
		{
			string[] part = line.Split(new char[] { ' ' }, 2);
			string rest = part.Length > 1 ? part[1] : string.Empty;
			if (myName == null) myName = Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_NAME") ?? "Tester " + me.Substring(me.Length - 3);
			Directory.CreateDirectory(Lobbies(root));
			switch (part[0])
			{
				case "NetInfo":
					return "test " + me + " " + B64(myName);
				case "NetHost":
					Leave(root);
					lobby = ((ulong)DateTime.UtcNow.Ticks).ToString(); owner = me;
					Directory.CreateDirectory(MembersOf(root, lobby));
					File.WriteAllText(Path.Combine(Path.Combine(Lobbies(root), lobby), "owner"), me);
					Member(root);
					known = new HashSet<string> { me };
					pendingEvents.Add("hosted," + lobby);
					return "1";
				case "NetJoin":
					Leave(root);
					string file = Path.Combine(Path.Combine(Lobbies(root), rest), "owner");
					if (!File.Exists(file)) { pendingEvents.Add("failed,join," + B64("that game no longer exists")); return "1"; }
					lobby = rest; owner = File.ReadAllText(file).Trim();
					Member(root);
					known = new HashSet<string>(Directory.GetFiles(MembersOf(root, lobby)).Select(Path.GetFileName));
					pendingEvents.Add("entered," + lobby + "," + owner);
					return "1";
				case "NetLeave":
					Leave(root);
					return string.Empty;
				case "NetSend":
					string[] to = rest.Split(' ');
					if (to.Length != 2) return "0";
					string box = Path.Combine(Path.Combine(root, "inbox"), to[0]);
					Directory.CreateDirectory(box);
					string name = DateTime.UtcNow.Ticks.ToString("D20") + "-" + (seq++).ToString("D10") + "-" + me;
					File.WriteAllBytes(Path.Combine(box, name + ".tmp"), Convert.FromBase64String(to[1]));
					File.Move(Path.Combine(box, name + ".tmp"), Path.Combine(box, name + ".msg"));
					return "1";
				case "NetPoll":
					return Poll(root);
				case "NetMembers":
					if (lobby == null || !Directory.Exists(MembersOf(root, lobby))) return string.Empty;
					return string.Join(" ", Directory.GetFiles(MembersOf(root, lobby)).Select(f => Path.GetFileName(f) + "," + B64(Read(f))).ToArray());
				case "NetFriends":	// every lobby someone else is serving, their lobby name appended for joining
					List<string> found = new List<string>();
					foreach (string d in Directory.GetDirectories(Lobbies(root)))
					{
						string who = Read(Path.Combine(d, "owner")).Trim();
						if (who.Length == 0 || who == me) continue;
						found.Add(who + "," + B64(Read(Path.Combine(MembersOf(root, Path.GetFileName(d)), who))) + "," + Path.GetFileName(d));
					}
					return string.Join(" ", found.ToArray());
				case "NetInvite":
					return "0";		// no friends list to open
				case "NetOverlay":
					return "0";
			}
			return "?";
		}
		private static string Read(string f) { try { return File.ReadAllText(f); } catch { return string.Empty; } }
		/// Our member file, written aside in the lobby's folder and moved into place whole, so a poll never reads a name not yet written.
		private static void Member(string root) { string aside = Path.Combine(Path.Combine(Lobbies(root), lobby), me + ".tmp"); File.WriteAllText(aside, myName); File.Move(aside, Path.Combine(MembersOf(root, lobby), me), true); }
		private static void Leave(string root)
		{
			if (lobby == null) return;
			try { File.Delete(Path.Combine(MembersOf(root, lobby), me)); } catch { }
			if (owner == me) { try { Directory.Delete(Path.Combine(Lobbies(root), lobby), true); } catch { } }
			lobby = null; owner = null;
		}

		/// Everything to report: queued events, what became of the lobby, then messages.
		private static string Poll(string root)
		{
			List<string> replies = new List<string>(pendingEvents);
			pendingEvents.Clear();
			if (lobby != null)
			{
				string folder2 = MembersOf(root, lobby);
				HashSet<string> now = Directory.Exists(folder2) ? new HashSet<string>(Directory.GetFiles(folder2).Select(Path.GetFileName)) : new HashSet<string>();
				foreach (string m in now.Where(m => !known.Contains(m))) replies.Add("joined," + m + "," + B64(Read(Path.Combine(folder2, m))));
				foreach (string m in known.Where(m => !now.Contains(m))) replies.Add("left," + m);
				known = now;
				if (!now.Contains(owner) && owner != me) { lobby = null; owner = null; }		// the host left
			}
			string mine = Path.Combine(Path.Combine(root, "inbox"), me);
			if (Directory.Exists(mine))
			{	// oldest first, and a file still mid-write is left for another poll - it gets the same name once finished
				foreach (string f in Directory.GetFiles(mine, "*.msg").OrderBy(x => x, StringComparer.Ordinal))
				{
					byte[] data; try { data = File.ReadAllBytes(f); File.Delete(f); } catch { break; }
					string n = Path.GetFileNameWithoutExtension(f);
					replies.Add("data," + n.Substring(n.LastIndexOf('-') + 1) + "," + Convert.ToBase64String(data));
				}
			}
			return string.Join(" ", replies.ToArray());
		}
		private static string B64(string t) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(t ?? string.Empty)); }
		private static string Lobbies(string root) { return Path.Combine(root, "lobbies"); }
		private static string MembersOf(string root, string l) { return Path.Combine(Path.Combine(Lobbies(root), l), "members"); }
	}
}
