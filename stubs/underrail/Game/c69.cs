/*
 * Stand-in for the game's type c69 (not the real game): moving an item by drag and drop:
 * a(from, to, item, split) takes the item out of a bag (a bag view, or a drag from one of its
 * cells) or a cell and puts it into another, or drops it on the ground beside the inventory
 * (b3g); false when either end is not one it can move between or the cell doesn't take the item.
 */
public static class c69
{
    /// <summary>Moves the item; true when it moved.</summary>
    public static bool a(ebk from, ebk to, coh item, bool split)
    {
        var fromBag = Bag(from);
        var toBag = Bag(to);
        var fromCell = fromBag == null ? from as cqy : null;
        var cell = toBag == null ? to as cqy : null;
        if (item == null || (fromBag == null && fromCell == null) || (toBag == null && cell == null && !(to is b3g))) return false;
        if (cell != null && (cell.item != null || !cell.anq(item))) return false;
        if (to is b3g)
        {
            if (fromBag == null || ((b3g)to).yb(item, !split) != null) return false;
            return true;
        }
        if (fromBag != null) { if (!fromBag.z5(item)) return false; }
        else if (fromCell.item == item) fromCell.a((coh)null);
        else return false;
        if (cell != null) cell.a(item);
        else toBag.z3(item, true);
        return true;
    }

    /// <summary>The bag an end stands for: a bag view's, or the bag view's of a bag cell.</summary>
    static dbi Bag(ebk end)
    {
        euz view = (euz)dkk.Of(end) ?? end as b3w;
        while (view != null && !(view is b3w)) view = view.ag();
        return view == null ? null : ((b3w)view).x();
    }
}
