/*
 * Stand-in for the game's type evo (not the real game): a language the game's text comes in; a is
 * its name (english, german...).
 */
public class evo
{
    public string a;

    public evo(string name) { a = name; }
}
