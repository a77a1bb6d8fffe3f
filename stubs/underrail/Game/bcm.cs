/*
 * Stand-in for the game's type bcm (not the real game): the UI's screens: the screen shown aau()
 * (aav(screen) shows another), and the two layers drawn over it: the popups aaw() and the top
 * layer aa0() (tooltips, what is dragged).
 */
public class bcm
{
    private euz screen;
    private readonly euz popups = new euz();
    private readonly euz top = new euz();

    /// <summary>The screen shown.</summary>
    public euz aau() { return screen; }

    /// <summary>Shows a screen in place of the one shown.</summary>
    public void aav(euz value) { screen = value; }

    /// <summary>The popup layer over the screen.</summary>
    public euz aaw() { return popups; }

    /// <summary>The top layer, over the popups.</summary>
    public euz aa0() { return top; }
}
