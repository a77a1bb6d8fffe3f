/*
 * Stand-in for the game's type bxd (not the real game): a place items are dragged from that may
 * keep some: aoz(item) says whether the item may be taken from it.
 */
public interface bxd : ebk
{
    bool aoz(coh item);
}
