/*
 * Stand-in for the game's type bw9 (not the real game): one option of a group of options (a radio
 * button), its value the control's tag.
 */
public class bw9 : cao
{
}
