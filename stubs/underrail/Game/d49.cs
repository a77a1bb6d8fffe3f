/*
 * Stand-in for the game's type d49 (not the real game): the dialogue window: it shows a talk's
 * line (a(talk)), lays out one answer row (ejl) per answer (a()), and takes the answer picked
 * (a(index, text)).
 */
using System.Collections.Generic;

public class d49 : euz
{
    private e89 talk;
    private readonly List<ejl> rows = new List<ejl>();

    /// <summary>Shows a talk.</summary>
    public void a(e89 shown)
    {
        talk = shown;
        a();
    }

    /// <summary>Lays out the answer rows again from the line shown.</summary>
    public void a()
    {
        rows.Clear();
        var line = talk == null ? null : talk.at7();
        if (line == null) return;
        for (int i = 0; i < line.d().Count; i++)
        {
            var answer = line.d()[i];
            rows.Add(new ejl(i + 1, answer.a(), i, !answer.b().d(), answer));
        }
    }

    /// <summary>The answer at <paramref name="index"/> was picked (shown as <paramref name="text"/>): the talk takes it and the rows follow.</summary>
    public void a(int index, ecs text)
    {
        if (talk == null) return;
        talk.aud(index);
        a();
    }
}
