/*
 * Stand-in for the game's type cku (not the real game): how a dialog window closed. Works' files
 * name the accepted result three ways (DialogResult_OK, a, Left), so the stand-in answers all
 * three with the same value, 0.
 */
public enum cku
{
    DialogResult_OK = 0,
    Cancel = 1,
    a = DialogResult_OK,
    Left = DialogResult_OK,
}
