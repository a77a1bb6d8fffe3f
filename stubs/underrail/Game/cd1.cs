/*
 * Stand-in for the game's type cd1 (not the real game): a weapon an attack is made with. Works
 * only names the type when it sorts an attack builder's arguments.
 */
public class cd1
{
}
