/*
 * Stand-in for the game's type iw (not the real game): the character screen, for making a
 * character, levelling up or looking at a sheet: its sheet g(), its mode h(), its tab control
 * (field m_c) and import button (field j), and the handlers of its buttons.
 */
public class iw : amm
{
    private readonly e3q sheet;
    private readonly a9m mode;
    private readonly bool fromMenu;
    private dpg m_c;
    private dak j;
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

    /// <summary>Sets up the import button.</summary>
    private void d() { }

    /// <summary>Shows the sheet's values again.</summary>
    private void f() { rebuilds++; }

    /// <summary>Closes the screen without a result.</summary>
    private void a() { z(); }

    /// <summary>The accept button: closes the screen with OK (the result 0).</summary>
    private void b(object sender, b25 e) { a(default(cku)); }

    /// <summary>The cancel button.</summary>
    private void c(object sender, b25 e) { a(); }

    /// <summary>The import button.</summary>
    private void a(object sender, b25 e) { f(); }

    /// <summary>A character file was chosen to import.</summary>
    private void a(object sender, el5 e) { f(); }
}
