/*
 * Stand-in for the game's type e89 (not the real game): a talk being held: the conversation
 * (d(), an azm) walked from its start node, who started it (h()) and with whom (e()). at7() is
 * the line shown now, with its answers; aud(i) takes answer i, aue() goes on without one.
 */
using System.Collections.Generic;
using System.Linq;

public class e89
{
    private readonly azm conversation;
    private readonly c5x initiator;
    private readonly b0b with;
    private d55 at;

    public e89(azm conversation, c5x initiator, b0b with)
    {
        this.conversation = conversation;
        this.initiator = initiator;
        this.with = with;
        at = conversation == null ? null : conversation.b();
    }

    /// <summary>The conversation.</summary>
    public azm d() { return conversation; }

    /// <summary>Who started the talk.</summary>
    public c5x h() { return initiator; }

    /// <summary>With whom the talk is held.</summary>
    public b0b e() { return with; }

    /// <summary>The line shown now, or null when the talk is over or the node says nothing.</summary>
    public Line at7()
    {
        var text = at as dzc;
        return text == null ? null : new Line(text);
    }

    /// <summary>Takes answer <paramref name="index"/> of the line shown: the talk goes on after it.</summary>
    public void aud(int index)
    {
        var line = at as ad7;
        if (line == null || index < 0 || index >= line.a().Count) return;
        at = line.a()[index].k().FirstOrDefault();
    }

    /// <summary>Goes on to the node after this one.</summary>
    public void aue()
    {
        at = at == null ? null : at.k().FirstOrDefault();
    }

    /// <summary>A line as the window shows it: its text (b()) and its answers (d()).</summary>
    public class Line
    {
        private readonly string text;
        private readonly List<Answer> answers = new List<Answer>();

        public Line(dzc node)
        {
            text = node.g();
            var line = node as ad7;
            if (line != null) foreach (var option in line.a()) answers.Add(new Answer(option));
        }

        public string b() { return text; }

        public List<Answer> d() { return answers; }
    }

    /// <summary>An answer as the window shows it: its text (a()) and its node (b(), greyed out when d()).</summary>
    public class Answer
    {
        private readonly atr node;

        public Answer(atr node) { this.node = node; }

        public string a() { return node.g(); }

        public atr b() { return node; }
    }
}
