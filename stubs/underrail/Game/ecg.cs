/*
 * Stand-in for the game's type ecg (not the real game): the members Works uses, with plain behaviour.
 */
public class ecg
{
}
