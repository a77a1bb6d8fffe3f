/*
 * Stand-in for the game's type bfc (not the real game): a zone's row in the world map's list:
 * its id, its shown name and the settings a new zone copies from a template zone (ambient
 * sound, sight range, whether it is dark).
 */
using System;

[Serializable]
public class bfc
{
    private readonly string id;
    private string name;
    private string sound;
    private float sight = 1f;
    private bool dark;

    public bfc(string id, string name)
    {
        this.id = id;
        this.name = name;
    }

    /// <summary>The zone's id.</summary>
    public string d() { return id; }

    /// <summary>The zone's shown name.</summary>
    public string c() { return name; }

    /// <summary>Renames the zone.</summary>
    public void d(string value) { name = value; }

    /// <summary>The ambient sound.</summary>
    public string f() { return sound; }

    public void a(string value) { sound = value; }

    /// <summary>The sight range factor.</summary>
    public float g() { return sight; }

    public void b(float value) { sight = value; }

    /// <summary>Whether the zone is dark.</summary>
    public bool h() { return dark; }

    public void a(bool value) { dark = value; }
}
