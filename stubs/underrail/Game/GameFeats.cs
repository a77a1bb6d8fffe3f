/*
 * Stand-in for the game's own feats (not the real game): a few ai8 subclasses with a name each,
 * which the feat registry (ck) finds, so a character has feats to pick.
 */
public class SteadyAim : ai8
{
    public SteadyAim() : base("Steady Aim") { }
}

public class LightStep : ai8
{
    public LightStep() : base("Light Step") { }
}

public class ThickSkin : ai8
{
    public ThickSkin() : base("Thick Skin") { }
}
