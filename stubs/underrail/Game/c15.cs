/*
 * Stand-in for the game's type c15 (not the real game): a container's window (looting), a framed
 * window of the HUD. It shows a cell (a text button) for each item in the container's bag; a click
 * on one takes the item (the container's take, kj) into the bag of the one who opened it.
 */
using Microsoft.Xna.Framework;

public class c15 : a9t
{
    private c7j box;
    private c5x taker;

    public c15() { d(new esj(300, 300)); }

    /// <summary>Shows a container's items for the one who opened it.</summary>
    public void a(c7j container, c5x opener)
    {
        box = container;
        taker = opener;
        foreach (var old in al().ToArray()) if (old is zt) g(old);
        var items = box.air().z2();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var cell = new zt();
            cell.g(item.agj().az());
            cell.d(new esj(280, 30));
            cell.Location = new Point(10, 30 + i * 35);
            cell.c((sender, click) => Take(item));
            aox(cell);
        }
    }

    /// <summary>The item leaves the container for the taker's bag, if the take goes through.</summary>
    private void Take(coh item)
    {
        var body = taker == null ? null : taker.GetAspect<amc>();
        var sheet = body == null ? null : body.aa();
        if (sheet == null || !box.kj(box.air(), item, body)) return;
        sheet.m().z3(item, true);
        a(box, taker);
    }
}
