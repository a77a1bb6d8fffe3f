/*
 * Lays a settings page out as a vertical window over its own controls. Attach records each
 * control's top and height, sizes a scrollbar to the room above the accept control, and hooks the
 * wheel on the page, the bar and every control. Scrolling, switching views and toggling folds all
 * end in Show, which detaches the controls and re-adds only those that fit. Per-page state sits in
 * weak tables keyed by the page. OwnedStack keeps competing mod claims per key and picks the one
 * in effect by load-order rank, then by recency.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnderRailWorks.Internal
{
  internal static class TabScroll
  {
    private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Keyed weakly by page, so a discarded page takes its state with it. Refold, Shift, SetView,
    /// Scrolled and Wheel do nothing for a page that has no entry here.
    /// </summary>
    private static readonly ConditionalWeakTable<cvh, State> States = new();
    /// <summary>
    /// Attach moves this list into the page's State and drops the entry, so Attach picks up only
    /// folds added before it runs.
    /// </summary>
    private static readonly ConditionalWeakTable<cvh, List<Fold>> Pending = new();
    private static readonly FieldInfo Accept = typeof(t1).GetField("ac", Hidden);
    private static readonly FieldInfo Tabs = typeof(t1).GetField("u", Hidden);
    private static readonly FieldInfo BarSize = typeof(wj).GetField("bm");
    private static readonly PropertyInfo Location = typeof(euz).GetProperty("Location");
    private static readonly MethodInfo Close = typeof(aw9).GetMethod("b", Hidden, null, Type.EmptyTypes, null);
    private static readonly FieldInfo WheelHandlers = typeof(euz).GetField("ab", Hidden);
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Shared by every page. Starting at -1000 lets the first wheel event pass the 4 ms check,
    /// since the clock reads zero or more.
    /// </summary>
    private static long lastWheel = -1000;
    /// <summary>
    /// Taken off the room in Attach, so the window stops this many pixels short of the accept
    /// control.
    /// </summary>
    private const int Gap = 8;
    /// <summary>
    /// Small change of the bar; a wheel click moves twice this, 40 pixels.
    /// </summary>
    private const int Step = 20;
    private const int TopPad = 14; // above the first control

    /// <summary>
    /// Start and End are tops in page coordinates, and a fold covers the half-open range from Start
    /// up to but not including End.
    /// </summary>
    internal sealed class Fold { public int Start, End; public bool Closed; }

    // Collapsible sections on a page. While one is closed its controls don't take any room
    // inside whatever tab scrolling laid out.
    internal static Fold AddFold(cvh page, int start, int end, bool closed)
    {
      var fold = new Fold { Start = start, End = end, Closed = closed };
      // A fold whose end isn't past its start is returned but never registered, so toggling its
      // Closed flag changes nothing.
      if (end > start) Pending.GetOrCreateValue(page).Add(fold);
      return fold;
    }

    // Closing or opening a section rearranges what the page holds, so fit it again.
    internal static void Refold(cvh page)
    {
      // A page that neither scrolls nor has sections doesn't need anything here.
      if (!States.TryGetValue(page, out var s)) return;
      Count(s);
      // Clamps the offset into the new range. With Content 500 and Room 300 an offset of 250
      // becomes 200; if Content drops to 250, it becomes 0.
      s.Offset = Math.Max(0, Math.Min(s.Offset, Math.Max(0, s.Content - s.Room)));
      s.Bar.a(Math.Max(0, s.Content - s.Room));
      s.Bar.e(s.Offset);
      Show(s);
    }

    // How tall the page is once its closed sections are left out.
    private static void Count(State s)
    {
      // Only controls in the current view that sit outside closed folds count. With the view
      // starting at 10 and the lowest control at folded top 400 with height 30, Content is 420.
      var laid = s.Items.Where(s.InView).Select(i => new { Y = s.Y(i), Item3 = i.Item3 }).Where(x => x.Y != null).ToList();
      s.Content = laid.Count == 0 ? 0 : laid.Max(x => x.Y.Value + x.Item3) - s.FoldedStart;
    }

    private static int Top(euz c) => UnderrailDropdownScroll.Y(Location.GetValue(c, null));

    public static void Attach(t1 options, cvh page, List<int> starts)
    {
      try
      {
        var zone = Tabs.GetValue(options) as euz;
        var accept = Accept.GetValue(options) as euz;
        int room = UnderrailDropdownScroll.H(page.a3());
        // Example: accept at 600, tab zone at 100 and page at 40 give 600-100-40-8 = 452, used
        // when the page itself is taller.
        if (zone != null && accept != null) room = Math.Min(room, Top(accept) - Top(zone) - Top(page) - Gap);

        // One pass over the page's controls.
        var items = page.al().Cast<euz>().Select(c => Tuple.Create(c, Top(c), UnderrailDropdownScroll.H(c.a3()))).ToList();
        // An empty page gets no state, so later calls for it return at once.
        if (items.Count == 0) return;

        // One view by default, starting 14 above the topmost control so that control shows at y
        // 14: topmost at 50 gives start 36.
        if (starts == null || starts.Count == 0) starts = new List<int> { items.Min(i => i.Item2) - TopPad };

        var size = wj.a();
        var bar = size.c() ? 26 : UnderrailDropdownScroll.W((esj)BarSize.GetValue(size));
        var s = new State { Items = items, Room = room, Page = page, Starts = starts };
        if (Pending.TryGetValue(page, out var folds)) { s.Folds = folds; Pending.Remove(page); }
        bdl sb = size.c() ? new bdl() : new dg8();
        sb.j(true);
        sb.b(0);
        sb.c(Step);
        // Large change is half the room, but never less than Step.
        sb.d(Math.Max(Step, room / 2));
        // Puts the bar at the page's right edge, 4 pixels in.
        UnderrailDropdownScroll.Move(sb, UnderrailDropdownScroll.W(page.a3()) - bar - 4, 0);
        sb.d(new esj(bar, room));
        e4z.c(sb.d());
        e4z.c(sb.e());
        e4z.d(sb.h());
        sb.f((sender, e) => Scrolled(page));
        s.Bar = sb;
        // ConditionalWeakTable.Add throws on an existing key, so attaching a page again first
        // removes its old state.
        States.Remove(page);
        States.Add(page, s);

        page.t((sender, e) => Wheel(page, e));
        sb.t((sender, e) => Wheel(page, e));
        // The wheel over any control on the page moves the bar.
        foreach (var i in items) { i.Item1.t((sender, e) => Wheel(page, e)); NoSliderWheel(i.Item1, page); }
        // View 0 computes Content, sets the bar range and does the first layout.
        SetView(page, 0);
      }
      catch (Exception err)
      {
        // Any failure in the reflected lookups or casts goes to TabFailed instead of propagating.
        UnderrailOptions.TabFailed("scrolling", err);
      }
    }

    // Controls that moved on the page after it was laid out: their place is shifted by dy.
    public static void Shift(cvh page, ICollection<euz> controls, int dy)
    {
      if (!States.TryGetValue(page, out var s)) return;
      // Only the recorded tops of the listed controls change; Content and the bar range are not
      // recomputed here.
      s.Items = s.Items.Select(i => controls.Contains(i.Item1) ? Tuple.Create(i.Item1, i.Item2 + dy, i.Item3) : i).ToList();
      Show(s);
    }

    // Shows one of the page's views from its top. A view that doesn't exist changes nothing.
    public static void SetView(cvh page, int view)
    {
      // A negative view, one past the last start, or a page that was never attached is ignored.
      if (!States.TryGetValue(page, out var s) || view < 0 || view >= s.Starts.Count) return;
      foreach (var i in s.Items) if (Open(i)) Close.Invoke(i.Item1, null);
      s.View = view;
      s.Offset = 0;
      Count(s);
      s.Bar.a(Math.Max(0, s.Content - s.Room));
      s.Bar.e(0);
      Show(s);
    }

    // A list's slider pages its entries on the wheel the way a combo box does, so a slider
    // sitting under the cursor takes what a page would take afterwards. The ones on a scrolled
    // page shouldn't: their list scrolls separately anyway, and walking every setting a few rows
    // every time the mouse wheel goes past isn't what anyone expects.
    private static void NoSliderWheel(euz control, cvh page)
    {
      // Returns when the reflected field is missing or isn't an EventHandler<b25>.
      if (control == null || WheelHandlers == null || WheelHandlers.FieldType != typeof(EventHandler<b25>)) return;
      if (control is c5h slider)
      {
        var h = WheelHandlers.GetValue(slider) as EventHandler<b25>;
        if (h != null) foreach (var d in h.GetInvocationList())
            if (ReferenceEquals(d.Target, slider) && d.Method.Name == "it") h -= (EventHandler<b25>)d;
        // Removing from a delegate yields a new one, possibly null, so it has to be written back
        // into the field.
        WheelHandlers.SetValue(slider, h);
        slider.t((sender, e) => Wheel(page, e));
      }
      // Recurses into children, so sliders nested inside other controls get the same treatment.
      foreach (var child in control.al().Cast<euz>()) NoSliderWheel(child, page);
    }

    /// <summary>
    /// A dropdown counts as open when its ag() is set and its current height exceeds the height
    /// recorded at Attach.
    /// </summary>
    private static bool Open(Tuple<euz, int, int> i) => i.Item1 is aw9 d && d.ag() != null && UnderrailDropdownScroll.H(i.Item1.a3()) > i.Item3;

    private static void Show(State s)
    {
      // Open lists are closed before the controls move.
      foreach (var i in s.Items) if (Open(i)) Close.Invoke(i.Item1, null);
      // Moving a control changes its place in the parent's z-order: a control added later lands
      // on top of an older sibling, whatever its own move order says.
      foreach (var i in s.Items) if (ReferenceEquals(i.Item1.ag(), s.Page)) UnderrailDropdownScroll.Remove(s.Page, i.Item1);
      // All items and the bar are detached first so the re-adds below stack them in list order,
      // with the bar last and on top.
      if (ReferenceEquals(s.Bar.ag(), s.Page)) UnderrailDropdownScroll.Remove(s.Page, s.Bar);
      foreach (var i in s.Items)
      {
        if (!s.InView(i)) continue;
        var laid = s.Y(i);
        if (laid == null) continue;
        var y = laid.Value - s.FoldedStart - s.Offset;
        // A control partly outside the window is left off entirely: with Room 300, a control at y
        // 280 with height 30 reaches 310 and is skipped.
        if (y < 0 || y + i.Item3 > s.Room) continue;
        UnderrailDropdownScroll.Move(i.Item1, UnderrailDropdownScroll.X(Location.GetValue(i.Item1, null)), y);
        UnderrailDropdownScroll.Add(s.Page, i.Item1);
      }
      // The bar is shown only while the content overflows.
      if (s.Content > s.Room) UnderrailDropdownScroll.Add(s.Page, s.Bar);
    }

    private static void Scrolled(cvh page)
    {
      if (!States.TryGetValue(page, out var s)) return;
      // When Content is smaller than Room the inner Min goes negative and the outer Max brings it
      // back to 0.
      int offset = Math.Max(0, Math.Min(s.Content - s.Room, s.Bar.l()));
      if (offset == s.Offset) return;
      s.Offset = offset;
      Show(s);
    }

    private static void Wheel(cvh page, b25 e)
    {
      if (e.c() == 0 || !States.TryGetValue(page, out var s) || s.Content <= s.Room) return;
      // While a list control's list is open it has the wheel; the page doesn't move out from
      // under it.
      if (s.Items.Any(Open)) return;
      // Only the first click of a flick of the wheel moves the page: the rest arrive close
      // enough together that they'd go past one row each.
      long now = Clock.ElapsedMilliseconds;
      // Clicks closer than 4 ms to the last one are dropped; lastWheel is shared across all pages.
      if (now - lastWheel < 4) return;
      lastWheel = now;
      // A positive delta lowers the offset by 40. Only the bar value is set here; the page follows
      // through the handler Attach gave the bar.
      s.Bar.e(Math.Max(0, Math.Min(s.Content - s.Room, s.Offset - Math.Sign(e.c()) * Step * 2)));
    }

    private sealed class State
    {
      /// <summary>
      /// Control, its top in page coordinates as recorded at Attach and moved by Shift, and its
      /// height at Attach.
      /// </summary>
      public List<Tuple<euz, int, int>> Items;
      public int Offset;
      public int Room;
      public int Content;
      public cs9 Bar;
      public cvh Page;
      public List<Fold> Folds = new();
      /// <summary>
      /// Top of each view in page coordinates; a view runs up to the next start.
      /// </summary>
      public List<int> Starts;
      public int View;

      // Closing a section shortens the page by its height: the controls below slide up over the
      // gap, which is the whole point of closing one.
      public int? Y(Tuple<euz, int, int> i)
      {
        // Example: closed folds 100–200 and 120–150 inside it. A control at 130 returns null; one
        // at 250 loses only the outer 100, giving 150.
        int y = i.Item2, hidden = 0;
        foreach (var f in Folds)
        {
          if (!f.Closed) continue;
          if (y >= f.Start && y < f.End) return null;
          // A fold nested in a closed one is already gone with it. Counting it too would
          // take more off the page than the space it was ever given.
          if (y >= f.End && !Folds.Any(g => !ReferenceEquals(g, f) && g.Closed && g.Start <= f.Start && f.End <= g.End && (g.Start < f.Start || g.End > f.End)))
            hidden += f.End - f.Start;
        }
        return y - hidden;
      }
      public int Start => Starts[View];
      /// <summary>
      /// The view's top with closed folds above it taken off, matching the tops Y gives.
      /// </summary>
      public int FoldedStart => Y(Tuple.Create<euz, int, int>(null, Start, 0)) ?? Start;
      /// <summary>
      /// The last view runs to the end of the page.
      /// </summary>
      public int End => View + 1 < Starts.Count ? Starts[View + 1] : int.MaxValue;
      public bool InView(Tuple<euz, int, int> i) => i.Item2 >= Start && i.Item2 < End;
    }
  }

  // What several mods saying the same thing to a game object ends up as when they aren't in
  // agreement: every claim is kept, and the one from the mod that comes last in the load order
  // is the one in effect. Removing a mod's claim puts back whatever it beat. One instance per
  // kind of claim.
  internal sealed class OwnedStack<T>
  {
    private readonly string what;
    /// <summary>
    /// Maps a mod to its load-order position; the higher rank wins.
    /// </summary>
    private readonly Func<string, int> rank;
    private readonly Action<string> log;
    private readonly Dictionary<string, List<Entry>> entries;
    /// <summary>
    /// Raised on every Set, so among equal ranks the most recent claim wins.
    /// </summary>
    private long seq;

    internal OwnedStack(string what, Func<string, int> rank, Action<string> log, IEqualityComparer<string> keys = null)
    {
      this.what = what; this.rank = rank; this.log = log;
      // Keys ignore case unless the caller supplies a comparer.
      entries = new Dictionary<string, List<Entry>>(keys ?? StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Orders by rank, then sequence, and takes the last, which is the highest of both.
    /// </summary>
    private Entry Top(List<Entry> list) => list.Count == 1 ? list[0]
      : list.OrderBy(e => rank(e.Mod)).ThenBy(e => e.Seq).LastOrDefault();

    // A mod's claim over a key replaces whatever it said before; true when this one is now the
    // one in effect.
    internal bool Set(string mod, string key, T value)
    {
      // A null mod is stored as empty and logged as "?".
      mod = mod ?? string.Empty;
      lock (entries)
      {
        if (!entries.TryGetValue(key, out var list)) entries[key] = list = new List<Entry>();
        // One entry per mod per key, matched ignoring case; claiming again updates the value and
        // makes it the newest.
        var claim = list.FirstOrDefault(e => string.Equals(e.Mod, mod, StringComparison.OrdinalIgnoreCase));
        if (claim == null) list.Add(claim = new Entry { Mod = mod });
        claim.Value = value;
        claim.Seq = ++seq;
        var top = Top(list);
        // The very first claim over a key is the whole story; only when somebody else's is
        // already there does this turn into a report.
        if (list.Count > 1)
          log("clash: " + what + " " + key + " is set by " + string.Join(" and ", list.Select(e => Name(e.Mod)).Distinct().ToArray())
            + ": " + Name(top.Mod) + "'s is used (later in the load order)");
        // False means the value is stored but shadowed by a higher claim.
        return ReferenceEquals(top, claim);
      }
    }

    private static string Name(string mod) => string.IsNullOrEmpty(mod) ? "?" : mod;
    private sealed class Entry { public string Mod; public T Value; public long Seq; }
    internal sealed class Change { public string Key; public bool HasValue; public T Value; public string Owner; }

    internal bool TryGet(string key, out T value)
    {
      lock (entries)
      {
        // A null key returns false without reaching the dictionary, whose lookup would throw on
        // it.
        var claim = key != null && entries.TryGetValue(key, out var list) ? Top(list) : null;
        value = claim == null ? default(T) : claim.Value;
        return claim != null;
      }
    }

    // Which mod's claim is the one in effect on a key, for logging what a change means.
    internal string OwnerOf(string key)
    {
      lock (entries) return key != null && entries.TryGetValue(key, out var list) ? Top(list)?.Mod : null;
    }

    internal bool Contains(string key) { return TryGet(key, out _); }
    internal int Count { get { lock (entries) return entries.Count; } }
    internal List<string> Keys { get { lock (entries) return entries.Keys.ToList(); } }
    /// <summary>
    /// Includes shadowed claims as well as the ones in effect.
    /// </summary>
    internal List<T> AllValues { get { lock (entries) return entries.Values.SelectMany(l => l.Select(e => e.Value)).ToList(); } }
    internal bool Has(string mod) { lock (entries) return entries.Values.Any(l => l.Any(e => string.Equals(e.Mod, mod, StringComparison.OrdinalIgnoreCase))); }

    // Everything a mod said: when one of its claims was the one in effect somewhere, the one
    // coming from lower in the load order (or nobody's) is in effect now and has to be set
    // where it is.
    internal List<Change> Forget(string mod)
    {
      var changes = new List<Change>();
      lock (entries)
      {
        // Copied first because keys are removed during the loop.
        foreach (var key in entries.Keys.ToList())
        {
          var list = entries[key];
          var before = Top(list);
          if (list.RemoveAll(e => string.Equals(e.Mod, mod, StringComparison.OrdinalIgnoreCase)) == 0) continue;
          if (list.Count == 0) entries.Remove(key);
          var after = list.Count == 0 ? null : Top(list);
          // The mod's claim wasn't the one in effect, so nothing visible changes.
          if (ReferenceEquals(after, before)) continue;
          // HasValue false means no claim is left on the key, and the caller has to clear it.
          changes.Add(new Change { Key = key, HasValue = after != null, Value = after == null ? default(T) : after.Value, Owner = after?.Mod });
          // A log line is written only when another mod's claim takes over.
          if (after != null) log("clash: " + what + " " + key + ": " + mod + "'s went, " + after.Mod + "'s is used again");
        }
      }
      return changes;
    }
  }
}
