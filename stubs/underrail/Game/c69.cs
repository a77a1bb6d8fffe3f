/*
 * Stand-in for the game's type c69 (not the real game): moving an item by drag and drop:
 * a(from, to, item, split) takes the item out of a bag view or cell and puts it into another;
 * false when either end is not one it can move between or the cell doesn't take the item.
 */
public static class c69
{
    /// <summary>Moves the item; true when it moved.</summary>
    public static bool a(ebk from, ebk to, coh item, bool split)
    {
        if (item == null || !(from is b3w || from is cqy) || !(to is b3w || to is cqy)) return false;
        var cell = to as cqy;
        if (cell != null && (cell.item != null || !cell.anq(item))) return false;
        if (from is b3w) { if (!((b3w)from).x().z5(item)) return false; }
        else if (((cqy)from).item == item) ((cqy)from).item = null;
        else return false;
        if (cell != null) cell.item = item;
        else ((b3w)to).x().z3(item, true);
        return true;
    }
}
