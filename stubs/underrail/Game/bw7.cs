/*
 * Stand-in for the game's type bw7 (not the real game): what a world view draws entities with;
 * the stand-in draws nothing, so it holds nothing.
 */
public class bw7
{
}
