/*
 * Stand-in for the game's type e89 (not the real game): a talk being held: the conversation
 * (d(), an azm) walked from its start node, who started it (h()) and with whom (e()). at7() is
 * the line shown now, with its answers; aud(i) takes answer i, aue() goes on without one. A node
 * shows only while its condition holds (the answers shown are those); a node that only groups
 * others passes on to the first of them that shows; the effects of a line run when it is reached
 * and those of an answer when it is taken.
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
        at = conversation == null ? null : Reach(conversation.b());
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

    /// <summary>Takes answer <paramref name="index"/> of the answers shown: its effects run and the talk goes on after it.</summary>
    public void aud(int index)
    {
        var line = at as ad7;
        var answers = line == null ? null : line.a().Where(Shows).ToList();
        if (answers == null || index < 0 || index >= answers.Count) return;
        Run(answers[index]);
        at = Next(answers[index]);
    }

    /// <summary>Goes on to the node after this one.</summary>
    public void aue()
    {
        at = at == null ? null : Next(at);
    }

    /// <summary>Whether a node shows: it has no condition or its condition holds.</summary>
    static bool Shows(d55 node)
    {
        return node.i() == null || node.i().cw(null, null);
    }

    /// <summary>The node shown after this one: the first that follows it and shows, reached.</summary>
    static d55 Next(d55 node)
    {
        var next = node.k().FirstOrDefault(Shows);
        return next == null ? null : Reach(next);
    }

    /// <summary>A node reached: one that says something is shown, its effects run; one that only groups passes on.</summary>
    static d55 Reach(d55 node)
    {
        var text = node as dzc;
        if (text == null) return Next(node);
        Run(text);
        return text;
    }

    static void Run(dzc node)
    {
        foreach (var effect in node.e()) effect.d5(null, null);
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
            if (line != null) foreach (var option in line.a().Where(Shows)) answers.Add(new Answer(option));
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
