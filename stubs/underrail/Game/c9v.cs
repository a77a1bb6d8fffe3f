/*
 * Stand-in for the game's type c9v (not the real game): the new-game rules screen. It has tabs (b)
 * of pages (b and d are declared under other names and renamed after the build: [GameName]); rows are laid on the current page (aj) in columns: each row is a label and a control
 * at the running y (ai) of the current column (ah), moving to the next column when the page is
 * full. The difficulty and experience options are radio groups of bw9 whose tags are the values;
 * d is the custom difficulty's control, enabled only for it. a(bool) accepts the rules chosen
 * into the game state (the Accept button) or not (Close) and closes the screen; whoever opened it
 * is told how it closed (a(handler)).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TimelapseVertigo.Rules;
using TimelapseVertigo.Rules.Characters;

public class c9v : euz
{
    [GameName("b")] dpg tabs = new dpg();
    euz aj;
    int z = 4;
    int aa = 20;
    int ab = 40;
    int ac = 20;
    int ad = 6;
    int ae = 300;
    int ah;
    int ai;
    List<aw9> ak = new List<aw9>();
    [GameName("d")] euz custom = new euz();
    List<bw9> difficulties = new List<bw9>();
    List<bw9> experience = new List<bw9>();
    dak accept = new dak();
    dak close = new dak();
    EventHandler<el5> closing;
    readonly Dictionary<string, oz> sliders = new Dictionary<string, oz>();
    euz hovered;

    /// <summary>The screen for a new game (the game's two switches of it change nothing here).</summary>
    public c9v(bool creationOnly, bool expedition)
    {
        var page = new cvh();
        page.g("Rules");
        tabs.d(new esj(900, 630));
        tabs.n().Add(page);
        aox(tabs);
        aj = page;
        ai = aa;
        foreach (GameDifficulty value in Enum.GetValues(typeof(GameDifficulty)))
            difficulties.Add(Option(value, value == GameDifficulty.Normal));
        foreach (ExperienceSystem value in new[] { ExperienceSystem.Classic, ExperienceSystem.StudiedOddities })
            experience.Add(Option(value, value == ExperienceSystem.Classic));
        custom.ze(false);
        a(null, "Custom", custom, null, false, false, 0, false);
        accept.g(dh9.c("Accept"));
        close.g(dh9.c("Close"));
        aox(accept);
        aox(close);
        accept.c((sender, e) => a(true));
        close.c((sender, e) => a(false));
    }

    /// <summary>Adds a handler told how the screen closed (OK: the rules were accepted).</summary>
    public void a(EventHandler<el5> handler)
    {
        closing += handler;
    }

    /// <summary>One option of a radio group, in a row of its own, tagged with its value.</summary>
    bw9 Option(object value, bool ticked)
    {
        var option = new bw9();
        option.bm(value);
        option.h(ticked);
        a(null, value.ToString(), option, null, false, false, 0, false);
        return option;
    }

    /// <summary>
    /// A row at the running y of the current column: the label, then the control (and a second one
    /// after it), moved in by <paramref name="indent"/>. The game's other switches of a row
    /// (<paramref name="wide"/>, <paramref name="tick"/>, <paramref name="last"/>) change nothing here.
    /// </summary>
    void a(string hint, string label, euz control, euz second, bool wide, bool tick, int indent, bool last)
    {
        if (ai + l() > aj.a3().d - ab) c();
        int x = ac + ah * ae + indent;
        var text = new d7w();
        text.a(j());
        text.g(label);
        text.Location = new Microsoft.Xna.Framework.Point(x, ai + z);
        aj.aox(text);
        if (control != null)
        {
            control.Location = new Microsoft.Xna.Framework.Point(x + ae / 2, ai);
            aj.aox(control);
            if (control is aw9) ak.Add((aw9)control);
        }
        if (second != null)
        {
            second.Location = new Microsoft.Xna.Framework.Point(x + ae / 2 + second.a3().c, ai);
            aj.aox(second);
        }
        ai += l() + ad;
    }

    /// <summary>A slider row; the slider is kept under its key.</summary>
    oz a(string key, string label, int value, int min, int max, int step, int bigStep, bool percent, EventHandler<c1> changed, Func<int, string> show, bool last)
    {
        var slider = new oz();
        slider.b(min);
        slider.a(max);
        slider.c(step);
        slider.d(bigStep);
        slider.e(value);
        if (changed != null) slider.f(changed);
        sliders[key] = slider;
        a(null, label, slider, null, false, false, 0, last);
        return slider;
    }

    /// <summary>A separator: a gap before the next row.</summary>
    void b(bool line)
    {
        ai += ad;
    }

    /// <summary>Moves to the next column, at its top.</summary>
    void c()
    {
        ah++;
        ai = aa;
    }

    /// <summary>Puts the dropdowns last among the page's controls, so they open over the rows after them.</summary>
    void d()
    {
        foreach (var box in ak.Where(x => aj.al().Contains(x)).ToList())
        {
            aj.al().Remove(box);
            aj.aox(box);
        }
    }

    /// <summary>The rows' font.</summary>
    string j()
    {
        var style = wj.a();
        return style == null ? null : style.hc;
    }

    /// <summary>The rows' height.</summary>
    int l()
    {
        var style = wj.a();
        return style == null || style.c() ? 25 : style.hs;
    }

    /// <summary>The control the pointer went over or left.</summary>
    void s(object sender, b25 e)
    {
        hovered = sender as euz;
    }

    /// <summary>The difficulty ticked.</summary>
    GameDifficulty Difficulty()
    {
        var ticked = difficulties.FirstOrDefault(o => o.ae());
        return ticked == null ? GameDifficulty.Normal : (GameDifficulty)ticked.bl();
    }

    /// <summary>The experience system ticked.</summary>
    ExperienceSystem Experience()
    {
        var ticked = experience.FirstOrDefault(o => o.ae());
        return ticked == null ? ExperienceSystem.Classic : (ExperienceSystem)ticked.bl();
    }

    /// <summary>
    /// Accepts the rules chosen (<paramref name="confirmed"/>): the game state takes the difficulty
    /// and the player's sheet the experience system. Either way the screen closes and its handlers
    /// are told how.
    /// </summary>
    public void a(bool confirmed)
    {
        var game = bpo.GetService<cnk>();
        var state = game == null ? null : game.aqu();
        if (confirmed && state != null)
        {
            state.a(Difficulty());
            var sheet = state.v() as e3q;
            if (sheet != null) sheet.a(Experience());
        }
        o(false);
        if (closing != null) closing(this, new el5(confirmed ? cku.DialogResult_OK : cku.Cancel));
    }
}
