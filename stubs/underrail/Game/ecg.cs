/*
 * Stand-in for the game's type ecg (not the real game): a texture's hit mask, one bit per cell
 * of c pixels, d columns by e rows, bits in b from the top bit of each byte; a marks "no mask".
 */
public class ecg
{
    public bool a;
    public byte[] b;
    public int c;
    public int d;
    public int e;
}
