/*
 * Wraps Steam's matchmaking, networking, friends, user and utils interfaces behind one
 * text-command entry point, Do, which the server plugin calls. The first command binds the
 * interfaces through Ready, which also finds the callback queue functions and starts a background
 * thread. That thread, Pump, takes the same OnlineHost.Gate lock about every 20 ms. In each pass
 * it finishes pending lobby create and join calls, turns Steam callbacks into events, accepts
 * sessions from lobby members, reads incoming packets and flushes the outgoing queue. Native
 * methods are reached by index into each interface's virtual table through F. The fields lobby,
 * creating and joining are shared between the command path and the pump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// A connection provider the server plugin hosts. The plugin talks to it
/// with plain text commands.
internal static class SteamNet {
    // Steam's interfaces are called through their virtual tables.
    //
    // Callbacks do arrive over the bare flat API (Steam_BGetCallback and
    // Steam_FreeLastCallback live in steamclient.dll), so they are used.

    #region Native calls

    [DllImport("kernel32.dll")]
    private static extern IntPtr VirtualAlloc(IntPtr at, UIntPtr size, uint type, uint protect);

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SteamMatchmaking();

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SteamNetworking();

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SteamFriends();

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SteamUser();

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SteamUtils();

    [DllImport("steam_api.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SteamAPI_GetHSteamPipe();

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetModuleHandleA(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BGetCallback(int pipe, IntPtr msg, IntPtr call);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void FreeLastCallback(int pipe);

    /// <summary>
    /// Bases for callback and call-result ids; a specific id is a base plus an offset, so
    /// ItsMatchmaking + 13 gives 513, the result id PollCalls expects when a lobby is created.
    /// </summary>
    private const int ItsMatchmaking = 500;
    private const int ItsFriends = 300;
    private const int ItsNetworking = 1200;

    /// <summary>
    /// Filled once by Ready. A non-zero matchmaking doubles as the sign that setup finished, which
    /// is why Ready zeroes it again when any interface is missing.
    /// </summary>
    private static IntPtr matchmaking;
    private static IntPtr networking;
    private static IntPtr friends;
    private static IntPtr user;
    private static IntPtr utils;

    private static Thread pump;
    /// <summary>
    /// lobby is the id of the lobby currently entered, zero when none. creating and joining hold
    /// pending call handles; zero means nothing is pending, and PollCalls clears them once the call
    /// completes.
    /// </summary>
    private static ulong lobby;
    private static ulong creating;
    private static ulong joining;
    private static ulong joiningLobby;
    /// <summary>
    /// Create (true) and join (false) handles dropped by Leave while still pending; PollCalls
    /// leaves any lobby they enter, unless it is the one a pending join asks for again.
    /// </summary>
    private static readonly List<KeyValuePair<ulong, bool>> abandoned = new List<KeyValuePair<ulong, bool>>();
    private static uint appId;
    /// <summary>
    /// Stay null when steamclient.dll or either export can't be found. Pump then skips callbacks
    /// entirely, so joins, leaves, invites and session requests raise no events.
    /// </summary>
    private static Func<int, IntPtr, IntPtr, bool> bGetCallback;
    private static Action<int> freeLastCallback;
    private static int pipe;

    /// <summary>
    /// After one successful run this returns true at its first line, so the pump thread starts
    /// exactly once. On failure only the zeroed matchmaking is left behind, so the next command
    /// retries. Callers must hold OnlineHost.Gate, as Do does.
    /// </summary>
    private static bool Ready() {
        if (matchmaking != IntPtr.Zero) return true;
        OnlineHost.Trace("interfaces...");
        matchmaking = SteamMatchmaking();
        networking = SteamNetworking();
        friends = SteamFriends();
        user = SteamUser();
        utils = SteamUtils();
        OnlineHost.Trace("interfaces " + matchmaking + " " + networking + " " + friends + " " + user + " " + utils);
        if (matchmaking == IntPtr.Zero || networking == IntPtr.Zero || friends == IntPtr.Zero || user == IntPtr.Zero || utils == IntPtr.Zero) {
            matchmaking = IntPtr.Zero;
            return false;
        }

        // Kept because NetFriends compares each friend's game against it.
        appId = F<UInt>(utils, UtAppId).Invoke(utils);
        OnlineHost.Trace("app " + appId);
        AllowRelay();
        OnlineHost.Trace("relay allowed");

        IntPtr client = GetModuleHandleA("steamclient.dll");
        IntPtr getCall = client == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(client, "Steam_BGetCallback");
        IntPtr freeCall = client == IntPtr.Zero ? IntPtr.Zero : GetProcAddress(client, "Steam_FreeLastCallback");
        if (getCall != IntPtr.Zero && freeCall != IntPtr.Zero) {
            var bget = (BGetCallback)Marshal.GetDelegateForFunctionPointer(getCall, typeof(BGetCallback));
            var free = (FreeLastCallback)Marshal.GetDelegateForFunctionPointer(freeCall, typeof(FreeLastCallback));
            // Holding the native delegates inside lambdas stored in static fields keeps them
            // reachable for the life of the process.
            bGetCallback = (p, m, c) => bget(p, m, c);
            freeLastCallback = p => free(p);
            // Set only when the queue functions were found; otherwise pipe stays 0 and is never
            // used.
            pipe = SteamAPI_GetHSteamPipe();
        }
        OnlineHost.Trace("callback queue " + (bGetCallback != null) + ", pipe " + pipe);

        // A background thread doesn't keep the process alive when the host exits.
        pump = new Thread(Pump) { IsBackground = true, Name = "Steam networking" };
        pump.Start();
        return true;
    }

    private static void AllowRelay() {
        F<BoolBool>(networking, NetAllowRelay).Invoke(networking, true);
    }

    #region Interfaces

    /// <summary>
    /// stubs maps a target to its thunk. delegates is keyed by target and delegate type, so one
    /// function can be bound under different signatures. Both are touched only under
    /// OnlineHost.Gate, from Do or from Pump, and neither is ever cleared.
    /// </summary>
    private static readonly Dictionary<IntPtr, IntPtr> stubs = new Dictionary<IntPtr, IntPtr>();
    private static readonly Dictionary<KeyValuePair<IntPtr, Type>, Delegate> delegates =
        new Dictionary<KeyValuePair<IntPtr, Type>, Delegate>();

    // Steam interfaces pass `this` in ecx and expect `ret` above it on the
    // stack. This sets the order straight and jumps to the real thing.
    private static IntPtr Stub(IntPtr target) {
        IntPtr stub;
        if (stubs.TryGetValue(target, out stub)) return stub;
        stub = VirtualAlloc(IntPtr.Zero, 16, 0x1000 | 0x2000, 0x40);
        // The target address is taken as a 32-bit value and spliced into the code bytes below.
        byte[] address = BitConverter.GetBytes(target.ToInt32());
        byte[] code = { 0x58, 0x59, 0x50, 0xB8, address[0], address[1], address[2], address[3], 0xFF, 0xE0 };
        Marshal.Copy(code, 0, stub, code.Length);
        stubs[target] = stub;
        return stub;
    }

    /// Casting the function pointer directly doesn't stay alive, so the
    /// delegate is kept for as long as the host runs.
    private static T F<T>(IntPtr iface, int index) where T : class {
        // Reads the table pointer stored at the start of the interface object, then the entry
        // index slots into it. For example, index 13 with 4-byte pointers reads offset 52.
        IntPtr target = Marshal.ReadIntPtr(Marshal.ReadIntPtr(iface), index * IntPtr.Size);
        var key = new KeyValuePair<IntPtr, Type>(target, typeof(T));
        Delegate f;
        if (!delegates.TryGetValue(key, out f))
            delegates[key] = f = Marshal.GetDelegateForFunctionPointer(Stub(target), typeof(T));
        return f as T;
    }

    /// <summary>
    /// Each delegate is named after its shape, with self first. Methods that hand back an id take
    /// out ulong ret right after self, and callers ignore their IntPtr return.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr Str(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr StrId(IntPtr self, ulong id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint UInt(IntPtr self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void VoidId(IntPtr self, ulong id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void VoidText(IntPtr self, [MarshalAs(UnmanagedType.LPStr)] string text);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong CallIntInt(IntPtr self, int a, int b);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate ulong CallId(IntPtr self, ulong id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolId(IntPtr self, ulong id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolBool(IntPtr self, [MarshalAs(UnmanagedType.I1)] bool b);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolIdStrStr(IntPtr self, ulong id,
        [MarshalAs(UnmanagedType.LPStr)] string k, [MarshalAs(UnmanagedType.LPStr)] string v);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int IntId(IntPtr self, ulong id);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr OwnerOf(IntPtr self, out ulong ret, ulong lobby);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int IntInt(IntPtr self, int flags);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr IdOut(IntPtr self, out ulong ret);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr IdOutIntInt(IntPtr self, out ulong ret, int i, int flags);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate IntPtr IdOutIdInt(IntPtr self, out ulong ret, ulong id, int i);

    /// <summary>
    /// Fills the caller's buffer. NetFriends passes 24 bytes and reads the game id at offset 0 and
    /// the lobby id at offset 16.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool GamePlayed(IntPtr self, ulong id, byte[] info);

    /// <summary>
    /// Copies a finished call's result into result, up to size bytes; expected is the result id the
    /// caller expects, such as ItsMatchmaking + 13.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool CallResult(IntPtr self, ulong call, byte[] result,
        int size, int expected, [MarshalAs(UnmanagedType.I1)] out bool failed);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool CallDone(IntPtr self, ulong call, [MarshalAs(UnmanagedType.I1)] out bool failed);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool SendPacket(IntPtr self, ulong to, byte[] data, uint size, int type, int channel);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool PacketAvailable(IntPtr self, out uint size, int channel);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool ReadPacket(IntPtr self, byte[] dest, uint size, out uint got, out ulong from, int channel);
    #endregion

    /// <summary>
    /// Table slot indexes handed to F; each must match the layout of the interface the pointer
    /// refers to.
    /// </summary>
    private const int MmCreateLobby = 13;
    private const int MmJoinLobby = 14;
    private const int MmLeaveLobby = 15;
    private const int MmNumMembers = 17;
    private const int MmMemberByIndex = 18;
    private const int MmSetLobbyData = 20;
    private const int MmSetJoinable = 34;
    private const int MmLobbyOwner = 35;

    private const int NetSendP2P = 0;
    private const int NetAvailable = 1;
    private const int NetRead = 2;
    private const int NetAccept = 3;
    private const int NetClose = 4;
    private const int NetAllowRelay = 7;

    private const int FrPersonaName = 0;
    private const int FrFriendCount = 3;
    private const int FrFriendByIndex = 4;
    private const int FrFriendName = 7;
    private const int FrGamePlayed = 8;
    private const int FrOverlay = 22;
    private const int FrInviteDialog = 27;

    private const int UsSteamId = 2;
    private const int UtAppId = 9;
    private const int UtCallDone = 11;
    private const int UtCallResult = 13;
    #endregion

    /// <summary>
    /// Zero here is what NetInfo reports as not signed in.
    /// </summary>
    private static ulong MyId() {
        ulong id;
        F<IdOut>(user, UsSteamId).Invoke(user, out id);
        return id;
    }

    /// <summary>
    /// Scans to the terminating zero byte and decodes the bytes as UTF-8, so names outside the
    /// system code page survive. A null pointer gives an empty string.
    /// </summary>
    private static string Utf8(IntPtr p) {
        if (p == IntPtr.Zero) return string.Empty;
        int n = 0;
        while (Marshal.ReadByte(p, n) != 0) n++;
        byte[] bytes = new byte[n];
        Marshal.Copy(p, bytes, 0, n);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Your own name comes from the persona name; the friend-name lookup is used only for other
    /// ids.
    /// </summary>
    private static string NameOf(ulong id) {
        if (id == MyId()) return Utf8(F<Str>(friends, FrPersonaName).Invoke(friends));
        return Utf8(F<StrId>(friends, FrFriendName).Invoke(friends, id));
    }

    /// <summary>
    /// Returns an empty list when not in a lobby. Otherwise it asks for the count and then each
    /// member by index. The list includes your own id, so callers that act on peers skip MyId().
    /// </summary>
    private static List<ulong> Members() {
        var members = new List<ulong>();
        if (lobby == 0) return members;
        int n = F<IntId>(matchmaking, MmNumMembers).Invoke(matchmaking, lobby);
        var member = F<IdOutIdInt>(matchmaking, MmMemberByIndex);
        for (int i = 0; i < n; i++) {
            ulong id;
            member.Invoke(matchmaking, out id, lobby, i);
            members.Add(id);
        }
        return members;
    }

    /// Commands from the server.
    public static string Do(string command, string arg) {
        lock (OnlineHost.Gate) {
            // None of this exists until Steam is actually running.
            if (!Ready()) return command == "NetInfo" ? "none" : "0";
            switch (command) {
            case "NetInfo": {
                ulong me = MyId();
                string name = NameOf(me);
                OnlineHost.Trace("signed in to Steam: " + (me != 0 ? "yes" : "no") + " (the id and name aren't logged)");
                return "steam " + me + " " + OnlineHost.B64(name);
            }
            // A missing or non-numeric count falls back to 4, so "" gives 4 and "8" gives 8. Any
            // current lobby is left first. "1" only means Steam accepted the request; the "hosted"
            // or "failed" event comes later from PollCalls.
            case "NetHost": {
                int count;
                if (!int.TryParse(arg, out count)) count = 4;
                Leave();
                // Friends-only lobby.
                creating = F<CallIntInt>(matchmaking, MmCreateLobby).Invoke(matchmaking, 1, count);
                return creating != 0 ? "1" : "0";
            }
            // Same pattern as hosting: "1" means the request is pending, and PollCalls later
            // raises "entered" or "failed".
            case "NetJoin": {
                ulong id;
                if (!ulong.TryParse(arg, out id)) return "0";
                Leave();
                joining = F<CallId>(matchmaking, MmJoinLobby).Invoke(matchmaking, id);
                joiningLobby = id;
                return joining != 0 ? "1" : "0";
            }
            case "NetLeave":
                Leave();
                return string.Empty;
            // arg is "<id> <base64>". For example, "42 AAEC" queues the bytes 0, 1, 2 for id 42.
            // Malformed base64 throws out of Do. "1" means queued only, because Pump does the
            // sending.
            case "NetSend": {
                string[] parts = arg.Split(' ');
                ulong to;
                if (parts.Length != 2 || !ulong.TryParse(parts[0], out to)) return "0";
                // outgoing has its own lock as well, always taken inside Gate here and in Pump.
                lock (outgoing) outgoing.Enqueue(new KeyValuePair<ulong, byte[]>(to, Convert.FromBase64String(parts[1])));
                return "1";
            }
            case "NetMembers":
                // Space-separated "id,base64name" pairs including yourself, or an empty string
                // when not in a lobby.
                return string.Join(" ", Members().Select(m => m + "," + OnlineHost.B64(NameOf(m))).ToArray());
            case "NetFriends": {
                var found = new List<string>();
                // Immediate friends only.
                int count = F<IntInt>(friends, FrFriendCount).Invoke(friends, 4);
                var get = F<IdOutIntInt>(friends, FrFriendByIndex);
                var playing = F<GamePlayed>(friends, FrGamePlayed);
                for (int i = 0; i < count; i++) {
                    ulong id;
                    get.Invoke(friends, out id, i, 4);
                    byte[] raw = new byte[24];
                    // Friends the game-info lookup returns false for are skipped.
                    if (!playing.Invoke(friends, id, raw)) continue;
                    ulong played = BitConverter.ToUInt64(raw, 0);
                    ulong lobbyOfTheirs = BitConverter.ToUInt64(raw, 16);
                    // Same game, and in a lobby.
                    if ((played & 0xffffff) != appId || lobbyOfTheirs == 0) continue;
                    // Each entry is "id,base64name,lobbyid", and entries are joined with spaces.
                    found.Add(id + "," + OnlineHost.B64(NameOf(id)) + "," + lobbyOfTheirs);
                }
                return string.Join(" ", found.ToArray());
            }
            case "NetInvite":
                // Without a lobby there is nothing to invite to, so no dialog opens.
                if (lobby == 0) return "0";
                F<VoidId>(friends, FrInviteDialog).Invoke(friends, lobby);
                return "1";
            case "NetOverlay":
                // An empty arg opens the "Friends" page.
                F<VoidText>(friends, FrOverlay).Invoke(friends, string.IsNullOrEmpty(arg) ? "Friends" : arg);
                return "1";
            default:
                // An unknown command gets "?", distinct from the "0" of a failed one.
                return "?";
            }
        }
    }

    /// <summary>
    /// Sessions with every other member are closed while lobby is still set, because Members()
    /// returns nothing once lobby is zero.
    /// </summary>
    private static void Leave() {
        if (creating != 0) abandoned.Add(new KeyValuePair<ulong, bool>(creating, true));
        if (joining != 0) abandoned.Add(new KeyValuePair<ulong, bool>(joining, false));
        creating = 0;
        joining = 0;
        if (lobby == 0) return;
        foreach (ulong member in Members()) {
            if (member == MyId()) continue;
            F<BoolId>(networking, NetClose).Invoke(networking, member);
        }
        F<VoidId>(matchmaking, MmLeaveLobby).Invoke(matchmaking, lobby);
        lobby = 0;
    }

    /// <summary>
    /// The message block is read at offsets 4, 8 and 12 for the callback id, payload pointer and
    /// payload size. Both native blocks are allocated once for the life of the loop.
    /// </summary>
    private static void Pump() {
        IntPtr message = Marshal.AllocHGlobal(16);
        IntPtr call = Marshal.AllocHGlobal(8);
        // Reading resizes this if a packet is bigger.
        byte[] buffer = new byte[1 << 20];
        while (true) {
            try {
                lock (OnlineHost.Gate) {
                    PollCalls();
                    if (bGetCallback != null)
                        while (bGetCallback(pipe, message, call)) {
                            try { Callback(Marshal.ReadInt32(message, 4), Marshal.ReadIntPtr(message, 8), Marshal.ReadInt32(message, 12)); }
                            finally { freeLastCallback(pipe); }
                        }
                    // Going in needs Steam's say-so per person.
                    if (lobby != 0)
                        foreach (ulong member in Members())
                            if (member != MyId()) F<BoolId>(networking, NetAccept).Invoke(networking, member);
                    uint size;
                    ulong from;
                    var available = F<PacketAvailable>(networking, NetAvailable);
                    var read = F<ReadPacket>(networking, NetRead);
                    // Only channel 0 is read. The buffer grows to fit a larger packet and stays at
                    // that size.
                    while (available(networking, out size, 0)) {
                        if (size > (uint)buffer.Length) buffer = new byte[size];
                        uint got;
                        // If a read fails, the remaining packets wait for the next pass.
                        if (!read(networking, buffer, (uint)buffer.Length, out got, out from, 0)) break;
                        OnlineHost.Event("data", from, Convert.ToBase64String(buffer, 0, (int)got));
                    }
                    // Anything that couldn't go last time, in the order it came.
                    var send = F<SendPacket>(networking, NetSendP2P);
                    // Peek first and Dequeue after the send. A refused packet stays at the head for
                    // the next pass, so order is kept, as Steam also refuses while its own queue is
                    // full; one refused for some 500 passes (one to id zero, say) is dropped with a
                    // "failed" event.
                    lock (outgoing)
                        while (outgoing.Count > 0) {
                            var next = outgoing.Peek();
                            // Sent reliably.
                            if (!send(networking, next.Key, next.Value, (uint)next.Value.Length,
                                2, 0)) {
                                if (++refused < 500) break;
                                outgoing.Dequeue();
                                OnlineHost.Event("failed", "send", OnlineHost.B64("Steam refused a packet for " + next.Key));
                                refused = 0;
                                break;
                            }
                            refused = 0;
                            outgoing.Dequeue();
                        }
                }
            } catch (Exception e) {
                // Any exception is reported as a "failed" "pump" event and the loop backs off one
                // more second; the loop never ends.
                OnlineHost.Event("failed", "pump", OnlineHost.B64(e.GetType().Name + ": " + e.Message));
                Thread.Sleep(1000);
            }
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Filled by NetSend and drained only by Pump.
    /// </summary>
    private static readonly Queue<KeyValuePair<ulong, byte[]>> outgoing =
        new Queue<KeyValuePair<ulong, byte[]>>();
    private static int refused;

    /// <summary>
    /// Each pending handle is checked with CallDone before its result is copied. A create succeeds
    /// only if the first int is 1, with the lobby id at offset 8. A join reads the lobby id at
    /// offset 0 and the response at offset 16. Handles are zeroed whatever the outcome, so each
    /// call reports exactly once.
    /// </summary>
    private static void PollCalls() {
        bool failed;
        var done = F<CallDone>(utils, UtCallDone);
        var result = F<CallResult>(utils, UtCallResult);
        for (int i = abandoned.Count - 1; i >= 0; i--) {
            var a = abandoned[i];
            if (!done.Invoke(utils, a.Key, out failed)) continue;
            abandoned.RemoveAt(i);
            byte[] ar = new byte[24];
            if (!result.Invoke(utils, a.Key, ar, a.Value ? 16 : 24, ItsMatchmaking + (a.Value ? 13 : 4), out failed) || failed)
                continue;
            bool entered = a.Value ? BitConverter.ToInt32(ar, 0) == 1 : BitConverter.ToInt32(ar, 16) == 1;
            ulong gone = BitConverter.ToUInt64(ar, a.Value ? 8 : 0);
            if (entered && gone != 0 && gone != lobby && (joining == 0 || gone != joiningLobby))
                F<VoidId>(matchmaking, MmLeaveLobby).Invoke(matchmaking, gone);
        }
        if (creating != 0 && done.Invoke(utils, creating, out failed)) {
            byte[] r = new byte[16];
            bool ok = result.Invoke(utils, creating, r, r.Length, ItsMatchmaking + 13, out failed) && !failed
                && BitConverter.ToInt32(r, 0) == 1;
            creating = 0;
            if (ok) {
                lobby = BitConverter.ToUInt64(r, 8);
                // A lobby data key is set before "hosted" is announced.
                F<BoolIdStrStr>(matchmaking, MmSetLobbyData).Invoke(matchmaking, lobby, "game", "underrailworks");
                OnlineHost.Event("hosted", lobby);
            } else {
                OnlineHost.Event("failed", "host", OnlineHost.B64("Steam couldn't make the lobby (result "
                    + BitConverter.ToInt32(r, 0) + ")"));
            }
        }
        if (joining != 0 && done.Invoke(utils, joining, out failed)) {
            byte[] r = new byte[24];
            bool ok = result.Invoke(utils, joining, r, r.Length, ItsMatchmaking + 4, out failed) && !failed;
            joining = 0;
            int response = BitConverter.ToInt32(r, 16);
            if (ok && response == 1) {
                lobby = BitConverter.ToUInt64(r, 0);
                // Owner reads the lobby field, so it must come after lobby is set. Accepting the
                // owner's session up front lets the host's packets through.
                ulong owner = Owner();
                F<BoolId>(networking, NetAccept).Invoke(networking, owner);
                OnlineHost.Event("entered", lobby, owner);
            } else {
                // A response of 2 or 4 gets its own message; any other value, such as 5, is
                // reported with its number.
                OnlineHost.Event("failed", "join", OnlineHost.B64(response == 2
                    ? "that game no longer exists" : response == 4
                    ? "that game is full" : "Steam couldn't enter the lobby (" + response + ")"));
            }
        }
    }

    private static ulong Owner() {
        ulong id;
        F<OwnerOf>(matchmaking, MmLobbyOwner).Invoke(matchmaking, out id, lobby);
        return id;
    }

    /// <summary>
    /// Pump passes the callback id, a payload pointer and its size. Each case checks the size
    /// before reading, so short payloads are ignored.
    /// </summary>
    private static void Callback(int id, IntPtr data, int size) {
        switch (id) {
        case ItsMatchmaking + 6: {
            // Changes for any other lobby are ignored. The lobby id is at offset 0, the member at
            // 8 and the change flags at 24. For example, a change of 1 accepts the member and
            // raises "joined", and a change of 2 raises "left".
            if (size < 28 || Marshal.ReadInt64(data, 0) != (long)lobby) return;
            ulong who = (ulong)Marshal.ReadInt64(data, 8);
            int change = Marshal.ReadInt32(data, 24);
            if ((change & 1) != 0) {
                F<BoolId>(networking, NetAccept).Invoke(networking, who);
                OnlineHost.Event("joined", who, OnlineHost.B64(NameOf(who)));
            }
            // Left, disconnected, kicked or banned.
            if ((change & 30) != 0)
                OnlineHost.Event("left", who);
            break;
        }
        case ItsFriends + 33:
            // The payload carries the lobby id at offset 0, reported as "invite".
            if (size >= 8) OnlineHost.Event("invite", (ulong)Marshal.ReadInt64(data, 0));
            break;
        case ItsFriends + 37: {
            if (size < 9) return;
            // The connect string starts at offset 8. Only "+connect_lobby <id>" is used, so
            // "+connect_lobby 42" raises "invite" for 42 and anything else is ignored.
            string connect = Marshal.PtrToStringAnsi(new IntPtr(data.ToInt64() + 8)) ?? string.Empty;
            string[] parts = connect.Split(' ');
            ulong lobbyId;
            if (parts.Length == 2 && parts[0] == "+connect_lobby" && ulong.TryParse(parts[1], out lobbyId))
                OnlineHost.Event("invite", lobbyId);
            break;
        }
        case ItsNetworking + 2: {
            if (size < 8) return;
            ulong who = (ulong)Marshal.ReadInt64(data, 0);
            // Session requests are accepted only from members of the current lobby; the rest are
            // left unanswered.
            if (Members().Contains(who)) F<BoolId>(networking, NetAccept).Invoke(networking, who);
            break;
        }
        case ItsNetworking + 3:
            // A failed session is reported as "left" for that id.
            if (size >= 9) OnlineHost.Event("left", (ulong)Marshal.ReadInt64(data, 0));
            break;
        }
    }
}
