/*
 * Stand-in for the game's type hj (not the real game): the new game's step that runs the rules
 * screen: a() shows it, a(sender, result) is called when it closes: accepted, character creation
 * follows (h1); otherwise the game goes back to the main menu.
 */
using TimelapseVertigo.Common;

public class hj
{
    public void a()
    {
        var screen = new c9v(false, false);
        screen.a(a);
        bjn.b().aav(screen);
    }

    public void a(object sender, el5 result)
    {
        if (result != null && result.a() == cku.DialogResult_OK) new h1().a();
        else bpo.GetServiceOrThrow<d4m>().avp(dla.a(TimelapseWorkflows.MainMenu_NewGame));
    }
}
