/*
 * Stand-in for the game's type h1 (not the real game): the new game's step that runs character
 * creation: a() shows the character screen over the new game's player sheet, a(sender, result) is
 * called when it closes: accepted, the new game starts (NewGame_Start); otherwise the game goes
 * back to the main menu.
 */
using TimelapseVertigo.Common;

public class h1
{
    public void a()
    {
        var screen = new iw(bpo.GetServiceOrThrow<cnk>().aqu().v() as e3q, a9m.Builder, true);
        screen.a(a);
        bjn.b().aav(screen);
    }

    public void a(object sender, el5 result)
    {
        bpo.GetServiceOrThrow<d4m>().avp(dla.a(result != null && result.a() == cku.DialogResult_OK
            ? TimelapseWorkflows.NewGame_Start : TimelapseWorkflows.MainMenu_NewGame));
    }
}
