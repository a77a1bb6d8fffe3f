/*
 * Stand-in for the game's type c0s (not the real game): the speech aspect of a creature: the
 * lines it is to say, in order; a(text, interrupt, ..) gives it a line, cutting short what it
 * was saying when interrupt is set.
 */
using System;
using System.Collections.Generic;
using Ouroboros.Common.Aspects;

public class c0s : Aspect<c5x>
{
    private readonly List<string> lines = new List<string>();

    public c0s(c5x owner) : base(owner) { }

    /// <summary>Says a line, with the voice to play (null for none) and whom to tell when it is
    /// said (null for no one).</summary>
    public void a(string text, bool interrupt, string voice, Action done)
    {
        if (interrupt) lines.Clear();
        lines.Add(text);
    }
}
