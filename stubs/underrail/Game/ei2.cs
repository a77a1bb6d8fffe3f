/*
 * Stand-in for the game's type ei2 (not the real game): the service the game registers once the
 * run's scripts can be run.
 */
public interface ei2
{
}
