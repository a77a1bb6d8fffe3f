/*
 * Stand-in for the game's type cbx (not the real game): the dialog that rebinds one hotkey: the
 * hotkey (b), the key capture field it holds (c), filled with the hotkey's key and waiting for the
 * next key pressed once shown, the key picked (d()), the save into the settings (a(settings)) and its Accept
 * and Cancel buttons.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Common.Settings;

public class cbx : euz
{
    private Hotkey b;
    private clf c = new clf();
    private dak accept = new dak();
    private dak cancel = new dak();

    public cbx(Hotkey slot)
    {
        b = slot;
        c.a(d1o.a(slot));
        aox(c);
        accept.g("Accept");
        cancel.g("Cancel");
        accept.Location = new Point(0, 40);
        cancel.Location = new Point(120, 40);
        accept.c((sender, e) => { a(bpo.GetServiceOrThrow<cnk>().aq1()); Close(); });
        cancel.c((sender, e) => Close());
        aox(accept);
        aox(cancel);
    }

    /// <summary>The key picked.</summary>
    public Keys d() { return c.s(); }

    /// <summary>Binds the hotkey to the key picked, in the settings.</summary>
    public void a(ls settings)
    {
        settings.e().c()[b] = d();
    }

    /// <summary>Shows the dialog over the screen, its field waiting for a key.</summary>
    public void Show()
    {
        c.g(true);
        bjn.b().aaw().aox(this);
    }

    void Close()
    {
        var parent = ag();
        if (parent != null) parent.g(this);
    }
}
