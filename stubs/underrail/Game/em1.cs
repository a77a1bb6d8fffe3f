/*
 * Stand-in for the game's type em1 (not the real game): a walk: the course (a qy of steps) an
 * entity follows to where it was sent, run as the walk's one step.
 */
using System.Collections.Generic;

public class em1 : qy
{
    private readonly qy course;

    public em1(qy course) : base(new List<auv> { course })
    {
        this.course = course;
    }
}
