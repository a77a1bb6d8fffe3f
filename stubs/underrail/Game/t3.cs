/*
 * Stand-in for the game's type t3 (not the real game): a text entry box.
 */
public class t3 : euz
{
}
