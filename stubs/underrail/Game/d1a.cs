/*
 * Stand-in for the game's type d1a (not the real game): the interface's input service: the control
 * that has the keyboard focus (aa7, set with aa4) and the control an item is being dragged from
 * (aa8).
 */
public class d1a
{
    private euz focused;
    private euz dragged;

    /// <summary>The control with the keyboard focus, or null.</summary>
    public euz aa7() { return focused; }

    /// <summary>Gives the keyboard focus to a control (null: to none); the control that had it loses it.</summary>
    public void aa4(euz control)
    {
        if (focused != null) focused.bh(false);
        focused = control;
        if (control != null) control.bh(true);
    }

    /// <summary>The control a drag started from, or null while nothing is dragged.</summary>
    public euz aa8() { return dragged; }

    /// <summary>A drag starts from a control (null: the drag ends).</summary>
    public void aa9(euz control) { dragged = control; }
}
