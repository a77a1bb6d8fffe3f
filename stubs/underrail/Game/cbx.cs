/*
 * Stand-in for the game's type cbx (not the real game): the dialog that rebinds one hotkey: the
 * hotkey (b), the key capture field it holds (c), the key picked (d()) and the save into the
 * settings (a(settings)).
 */
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Common.Settings;

public class cbx : euz
{
    private Hotkey b;
    private clf c = new clf();

    public cbx(Hotkey slot)
    {
        b = slot;
        aox(c);
    }

    /// <summary>The key picked.</summary>
    public Keys d() { return c.s(); }

    /// <summary>Binds the hotkey to the key picked, in the settings.</summary>
    public void a(ls settings)
    {
        settings.e().c()[b] = d();
    }
}
