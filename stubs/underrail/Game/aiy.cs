/*
 * Stand-in for the game's type aiy (not the real game): the character progression numbers:
 * t ability points at creation, ak levels' worth of skill points at creation, ai skill points per
 * level, al feats at creation, u/am a level-up gives an ability point/a feat every so many levels,
 * y/x an ability's floor/cap at creation, bk the level cap.
 */
public static class aiy
{
    public static int t = 40;
    public static int ak = 3;
    public static int ai = 40;
    public static int al = 2;
    public static int u = 4;
    public static int am = 2;
    public static int y = 3;
    public static int x = 10;
    public static int bk = 25;
}
