/*
 * Stand-in for the game's type cab (not the real game): the colour of a label's text from the
 * UI's palette: a (-1) the plain colour (white), b, c and d the palette's highlight colours.
 */
public enum cab
{
    a = -1,
    b = 0,
    c = 1,
    d = 2
}
