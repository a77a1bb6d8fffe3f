/*
 * Stand-in for the game's type cvh (not the real game): a page of controls (an options tab, the
 * new-game rules tab); all it does is a control's (euz).
 */
public class cvh : euz
{
}
