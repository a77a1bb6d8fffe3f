/*
 * Stand-in for the game's type c5m (not the real game): the world view's zoom: aq8() the zoom,
 * ud(min)/uf(max) set its limits (keeping the zoom within them), a(zoom) sets it, uo(step) zooms
 * by a step.
 */
using System;

public class c5m
{
    private float zoom = 1f;
    private float min = 0.5f;
    private float max = 2f;

    /// <summary>The zoom.</summary>
    public float aq8() { return zoom; }

    /// <summary>Sets the least zoom.</summary>
    public void ud(float value)
    {
        min = value;
        zoom = Math.Max(zoom, min);
    }

    /// <summary>Sets the most zoom.</summary>
    public void uf(float value)
    {
        max = value;
        zoom = Math.Min(zoom, max);
    }

    /// <summary>Sets the zoom, within the limits.</summary>
    public void a(float value)
    {
        zoom = Math.Max(min, Math.Min(max, value));
    }

    /// <summary>Zooms by the step (negative zooms out), within the limits.</summary>
    public void uo(float step)
    {
        zoom = Math.Max(min, Math.Min(max, zoom + step));
    }
}
