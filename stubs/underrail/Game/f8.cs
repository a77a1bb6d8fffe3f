/*
 * Stand-in for the game's type f8 (not the real game): what the game-over screen is brought up
 * with (dgz.cr(f8)); Works only names the type.
 */
public class f8
{
}
