/*
 * Stand-in for the game's type iw (not the real game): the character screen, for making a
 * character, levelling up or looking at a sheet: its sheet g(), its mode h(), its tab control
 * (field m_c), its Accept and Cancel buttons and its import button (field j), and the handlers of
 * its buttons. Import opens the character file list (e7u); a file chosen there gives the screen,
 * and the new game's state, its sheet.
 */
using Microsoft.Xna.Framework;

public class iw : amm
{
    private e3q sheet;
    private readonly a9m mode;
    private readonly bool fromMenu;
    private dpg m_c;
    private dak j;
    private dak accept;
    private dak cancel;
    private int rebuilds;

    public iw(e3q sheet, a9m mode, bool fromMenu)
    {
        this.sheet = sheet;
        this.mode = mode;
        this.fromMenu = fromMenu;
        c();
        d();
    }

    /// <summary>The sheet.</summary>
    public e3q g() { return sheet; }

    /// <summary>What the screen is open for.</summary>
    public a9m h() { return mode; }

    /// <summary>Builds the screen's pages: abilities, then skills.</summary>
    private void c()
    {
        m_c = new dpg();
        var abilities = new e44(mode);
        abilities.a(sheet);
        foreach (var page in new[] { Page("Abilities", abilities), Page("Skills", new dh5(sheet)) }) m_c.n().Add(page);
        aox(m_c);
    }

    static cvh Page(string title, euz content)
    {
        var page = new cvh();
        page.g(title);
        page.aox(content);
        return page;
    }

    /// <summary>Sets up the buttons: Accept, Cancel and Import.</summary>
    private void d()
    {
        accept = Button(dh9.c("Accept"), 0, b);
        cancel = Button(dh9.c("Cancel"), 160, c);
        j = Button(dh9.c("Import"), 320, a);
    }

    dak Button(string text, int x, System.EventHandler<b25> pressed)
    {
        var button = new dak();
        button.g(text);
        button.Location = new Point(x, 560);
        button.d(new esj(150, 30));
        button.c(pressed);
        aox(button);
        return button;
    }

    /// <summary>Shows the sheet's values again.</summary>
    private void f() { rebuilds++; }

    /// <summary>Closes the screen without a result.</summary>
    private void a() { z(); }

    /// <summary>The accept button: closes the screen with OK (the result 0).</summary>
    private void b(object sender, b25 e) { a(default(cku)); }

    /// <summary>The cancel button.</summary>
    private void c(object sender, b25 e) { a(); }

    /// <summary>The import button: the character file list opens over the screen.</summary>
    private void a(object sender, b25 e)
    {
        var list = new e7u();
        list.a(a);
        bjn.b().aaw().aox(list);
    }

    /// <summary>The character file list closed: a file chosen there gives the sheet.</summary>
    private void a(object sender, el5 e)
    {
        var list = sender as e7u;
        var chosen = list == null || e.a() != cku.DialogResult_OK ? null : list.h();
        if (chosen != null && chosen.a is e3q)
        {
            sheet = (e3q)chosen.a;
            var game = bpo.GetService<cnk>();
            if (game != null && game.aqu() != null) game.aqu().a(sheet);
        }
        f();
    }
}
