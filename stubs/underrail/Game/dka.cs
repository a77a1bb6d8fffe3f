/*
 * Stand-in for the game's type dka (not the real game): the game screen (the ps service). It holds
 * the HUD (ci3), the world view (a7m) and its zoom (c5m), and opens and closes the HUD's
 * windows as controls on the HUD, one per kind. It starts conversations (amu by name: read and put
 * into the language played in; amv with a conversation) through its dialogue controller (field of
 * type zq), opens the loot window through its loot controller (field of type aiq), barter (bound
 * to the merchant and the player's bag), the monitor (its screen, bx4, told who opened it and when
 * it closes), the character sheet and the steal window, pauses and blocks the HUD while a
 * conversation runs, answers keys (a(object, ane): Escape closes the newest window or opens the
 * escape menu (cef), a hotkey toggles its window; a window closed on its own is forgotten) and the
 * mouse (a(object, a3x)), runs each frame (b(e6d)) the combat's frame and the player's look (what
 * is in his sight, and traps) and keeps the zoom in its limits, and ends the game (y()).
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Ouroboros.Common.Data;
using TimelapseVertigo.Common.Settings;

public class dka : ps
{
    private readonly ci3 hud;
    private readonly a7m view;
    private readonly c5m zoom;

    /// <summary>The loot window's controller.</summary>
    private readonly aiq m_loot = new aiq();

    /// <summary>The dialogue's controller, while a conversation runs.</summary>
    private zq m_talk;

    /// <summary>The HUD's open windows by kind, in the order they opened.</summary>
    private readonly List<KeyValuePair<string, euz>> windows = new List<KeyValuePair<string, euz>>();

    /// <summary>The windows amy closed, for amx to open again.</summary>
    private readonly List<string> unbound = new List<string>();

    private bool paused;
    private bool blocked;
    private bool combatPanel;
    private akr monitor;

    /// <summary>The monitor window's screen, told who looks at a monitor and when the window closes.</summary>
    private readonly bx4 m_screen = new bx4();
    private c5x watcher;
    private Point mouse;

    public dka(ci3 hud, a7m view, c5m zoom)
    {
        this.hud = hud;
        this.view = view;
        this.zoom = zoom;
    }

    public bool ak4() { return paused; }

    public bool alg() { return blocked; }

    public a7m akw() { return view; }

    public dnn.Camera akx() { return view == null ? null : view.an9(); }

    /// <summary>Lays the interface out again: every window closes and the HUD shows.</summary>
    public void anc()
    {
        c();
        d();
        if (hud != null) hud.a(true);
    }

    public void amj()
    {
        if (hud != null) hud.a(!hud.r());
    }

    /// <summary>Closes the windows that show the player's sheet, remembering them for amx.</summary>
    public void amy()
    {
        foreach (var kind in new[] { "inventory", "character", "oddities", "psi", "crafting" })
        {
            if (!IsOpen(kind)) continue;
            unbound.Add(kind);
            Close(kind);
        }
    }

    /// <summary>Opens again what amy closed, now over the player's sheet.</summary>
    public void amx()
    {
        foreach (var kind in unbound.ToArray()) Open(kind);
        unbound.Clear();
    }

    public void am5() { combatPanel = true; }

    public void am6() { combatPanel = false; }

    public void am9()
    {
        m_loot.a((bim)null);
        Close("container");
    }

    /// <summary>Opens barter: the merchant's stock is filled from its store when due, and the barter
    /// window shows it beside the player's bag; false when either is missing.</summary>
    public bool amw(b0b player, b0b merchant)
    {
        var trader = merchant == null ? null : merchant.GetAspect<dvp>();
        var body = player == null ? null : player.GetAspect<amc>();
        var sheet = body == null ? null : body.aa();
        if (trader == null || sheet == null) return false;
        trader.Restock();
        if (IsOpen("barter")) return true;
        Open("barter");
        var window = windows.Find(w => w.Key == "barter").Value as b6o;
        if (window != null) window.a(trader, sheet.m());
        return true;
    }

    /// <summary>Closes the barter window.</summary>
    public void ad() { Close("barter"); }

    public bool amu(string name, b0b initiator, b0b target, List<ble> actors, bool ignoreCombat, bool barkMode, bool face, PropertyCollection temp, bool a8, bool ignoreHostility)
    {
        var conversations = bpo.GetService<eve>();
        var model = conversations == null || name == null ? null : conversations.y3(name);
        if (model != null) aji.a(model, name);
        return amv(model, initiator, target, actors, ignoreCombat, barkMode, face, temp, a8, ignoreHostility);
    }

    /// <summary>Starts a conversation: a talk over it opens in the dialogue controller; false when there is none or it did not open.</summary>
    public bool amv(azm model, b0b initiator, b0b target, List<ble> actors, bool ignoreCombat, bool barkMode, bool face, PropertyCollection temp, bool a8, bool ignoreHostility)
    {
        if (model == null) return false;
        var controller = new zq(model);
        if (!controller.n1(new e89(model, initiator as c5x, target))) return false;
        m_talk = controller;
        return true;
    }

    /// <summary>Hides the HUD (a conversation opened).</summary>
    public void amm() { if (hud != null) hud.a(false); }

    /// <summary>Shows the HUD again.</summary>
    public void aml() { if (hud != null) hud.a(true); }

    /// <summary>Blocks the HUD's windows.</summary>
    public void amg() { blocked = true; }

    /// <summary>Lets the HUD's windows open again.</summary>
    public void amf() { blocked = false; }

    /// <summary>Pauses the game.</summary>
    public void ami() { paused = true; }

    /// <summary>Lets the game run again.</summary>
    public void amh() { paused = false; }

    /// <summary>Opens the loot window on a container for whoever stands there.</summary>
    public void a(c5x opener, c7j box)
    {
        anc();
        m_loot.a(box);
        Open("container");
        var window = windows.Find(w => w.Key == "container").Value as c15;
        if (window != null) window.a(box, opener);
    }

    /// <summary>Opens the character sheet on a character.</summary>
    public void a(c5x character, wv click)
    {
        anc();
        Open("character");
    }

    /// <summary>Opens the window a character's item or ability was dropped or called up in.</summary>
    public void a(c5x character, object subject, b14 kind, int amount, Point? at, string title)
    {
        anc();
        Open("subject");
    }

    /// <summary>Opens the steal window on a character.</summary>
    public void am8(b0b target, object tool, csy check)
    {
        anc();
        Open("steal");
    }

    /// <summary>Closes everything, then shows the screen named.</summary>
    public void am3(string screen)
    {
        anc();
        Open(screen);
    }

    /// <summary>Shows a monitor for a character.</summary>
    public void a(c5x character, akr shown)
    {
        monitor = shown;
        watcher = character;
        Open("monitor");
        m_screen.cr(new nq(character, shown));
    }

    /// <summary>Shows another monitor; null closes the monitor window.</summary>
    public void anb(akr shown)
    {
        var was = monitor;
        monitor = shown;
        if (shown != null) return;
        Close("monitor");
        if (was != null && watcher != null) m_screen.cr(new ehk(watcher, was));
    }

    public void alv() { Open("inventory"); }
    public void alw() { Close("inventory"); }
    public void al3() { Open("notes"); }
    public void alu() { Close("notes"); }
    public void al4() { Open("crafting"); }
    public void al5() { Close("crafting"); }
    public void al6() { Open("oddities"); }
    public void al7() { Close("oddities"); }
    public void alx() { Open("psi"); }
    public void aly() { Close("psi"); }
    public void alz() { Open("map"); }
    public void al0() { Close("map"); }
    public void al1() { Open("changelog"); }
    public void al2() { Close("changelog"); }
    public void al8() { Open("character"); }
    public void al9() { z(); }
    public void als() { Open("combatstats"); }
    public void alt() { Close("combatstats"); }
    public void alq() { Open("world"); }
    public void alr() { Close("world"); }

    /// <summary>Closes the character sheet.</summary>
    private void z() { Close("character"); }

    /// <summary>Clears the HUD's panels: its windows close.</summary>
    private void c()
    {
        foreach (var open in windows.ToArray()) Close(open.Key);
        m_loot.a((bim)null);
    }

    /// <summary>Clears the screen's sub-interfaces: the conversation's window closes while its controller is open (y5.bmq).</summary>
    private void d()
    {
        if (m_talk == null || m_talk.ae() != y5.bmq) return;
        m_talk.n2(new el5(cku.Cancel));
        m_talk = null;
    }

    /// <summary>A key went down: Escape closes the newest window, or opens the escape menu when
    /// none is open; a hotkey opens its window or closes it.</summary>
    public void a(object sender, ane e)
    {
        windows.RemoveAll(w => w.Value.ag() == null);
        if (e.a == Keys.Escape)
        {
            if (windows.Count > 0) Close(windows[windows.Count - 1].Key);
            else if (!blocked) Open("menu");
            return;
        }
        var game = bpo.GetService<cnk>();
        var settings = game == null ? null : game.aq1();
        if (settings == null) return;
        foreach (var bound in settings.e().c())
        {
            if (bound.Value != e.a) continue;
            string kind = bound.Key == Hotkey.Inventory ? "inventory" : bound.Key == Hotkey.Character ? "character"
                : bound.Key == Hotkey.Journal ? "notes" : bound.Key == Hotkey.Map ? "map" : null;
            if (kind == null) continue;
            if (IsOpen(kind)) Close(kind); else if (!blocked) Open(kind);
        }
    }

    /// <summary>A mouse button went down on the screen: where it was.</summary>
    public void a(object sender, a3x e)
    {
        var state = Mouse.GetState();
        mouse = new Point(state.X, state.Y);
    }

    /// <summary>The player looks about: the things of his area within his sight range are in his
    /// sight (his observer's), the others not, and he looks for traps on the tiles there.</summary>
    private void Look()
    {
        var game = bpo.GetService<cnk>();
        var sheet = game == null || game.aqu() == null ? null : game.aqu().v() as efk;
        var body = sheet == null ? null : ((au2)sheet).b() as c5x;
        var eyes = body == null ? null : body.GetAspect<amc>();
        var area = body == null ? null : body.ag();
        if (eyes == null || area == null || sheet.p()) return;
        var at = body.aj();
        bool Near(float x, float y) { return (x - at.X) * (x - at.X) + (y - at.Y) * (y - at.Y) <= sheet.ay() * sheet.ay(); }
        foreach (var thing in area.d()) thing.Sight(((au2)sheet).a().d, Near(thing.aj().X, thing.aj().Y));
        var tiles = new List<ak1>();
        for (int y = 0; y < area.n().d; y++)
            for (int x = 0; x < area.n().c; x++)
                if (Near(x, y) && area.b(x, y) != null) tiles.Add(area.b(x, y));
        eyes.a(tiles);
    }

    /// <summary>The frame's update: the combat's frame, the player's look (sight and traps), and the zoom
    /// kept between 1 and 2 (3 on screens wider than 1920).</summary>
    public void b(e6d time)
    {
        var fight = bpo.GetService<d02>() as crp;
        if (fight != null) fight.aho(time);
        Look();
        if (zoom == null) return;
        zoom.ud(1f);
        if (hud != null && hud.a3().c > 1920) zoom.uf(3f);
        else zoom.uf(2f);
    }

    /// <summary>Ends the game: everything closes, the game stops and the game-over screen comes up.</summary>
    private void y()
    {
        anc();
        paused = true;
        if (hud != null) hud.aox(new dgz(new f8()));
    }

    private bool IsOpen(string kind)
    {
        return windows.Exists(w => w.Key == kind);
    }

    /// <summary>Opens a window of the kind on the HUD (once).</summary>
    private void Open(string kind)
    {
        if (hud == null || kind == null || IsOpen(kind)) return;
        var window = Make(kind);
        windows.Add(new KeyValuePair<string, euz>(kind, window));
        hud.aox(window);
    }

    private void Close(string kind)
    {
        int at = windows.FindIndex(w => w.Key == kind);
        if (at < 0) return;
        var window = windows[at].Value;
        windows.RemoveAt(at);
        if (window is b6o) ((b6o)window).Closing();
        hud.g(window);
    }

    /// <summary>The player's sheet, or null outside a game.</summary>
    private static au2 Sheet()
    {
        var game = bpo.GetService<cnk>();
        var state = game == null ? null : game.aqu();
        return state == null ? null : state.v();
    }

    /// <summary>The window control of a kind (the character sheet titled with the character's name);
    /// a plain window for the kinds without one of their own.</summary>
    private static euz Make(string kind)
    {
        switch (kind)
        {
            case "inventory":
                return new evh(Sheet());
            case "crafting": return new eed(Sheet() as e3q);
            case "notes": return new dhn();
            case "oddities": return new ckj();
            case "psi": return new ax3();
            case "map": return new a5r();
            case "combatstats": return new dm1();
            case "barter": return new b6o();
            case "container": return new c15();
            case "menu": return new cef();
            case "character":
                var sheet = new a9t();
                sheet.g(Sheet() == null ? null : Sheet().a0());
                return sheet;
            default: return new a9t();
        }
    }
}
