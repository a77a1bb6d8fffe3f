/*
 * Stand-in for the game's type ea4 (not the real game): what became of a status effect handed
 * to a character: added (bmj), refreshed (bmk), strengthened (bml) or prevented. Works' files also
 * name the first two Apply and Renew, so the stand-in answers both.
 */
public enum ea4
{
    bmj,
    bmk,
    bml,
    Prevent,
    Apply = bmj,
    Renew = bmk,
}
