/*
 * Stand-in for the game's type e7u (not the real game): the character file list: a row for each
 * character file in the game's Characters folder (read with ajk.a), the file chosen (g, h()),
 * and Accept and Cancel buttons that close it, telling its handlers (a(handler)) how. Its nested
 * b is the confirmation behind the delete button: it holds the file's path and deletes it when
 * the player answers Y.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;

public class e7u : euz
{
    private ajk g;
    private EventHandler<el5> closing;

    public e7u()
    {
        var y = 0;
        string folder = Path.Combine(d5x.e(), "Characters");
        if (Directory.Exists(folder))
        {
            foreach (var path in Directory.GetFiles(folder, "*.ucf"))
            {
                var file = ajk.ReadFile(path);
                if (file == null || file.a == null) continue;
                var row = Button(((efk)file.a).Name, y);
                row.c((sender, e) => g = file);
                y += 30;
            }
        }
        Button(dh9.c("Accept"), y + 10).c((sender, e) => Close(cku.DialogResult_OK));
        Button(dh9.c("Cancel"), y + 40).c((sender, e) => Close(cku.Cancel));
    }

    dak Button(string text, int y)
    {
        var button = new dak();
        button.g(text);
        button.Location = new Point(0, y);
        button.d(new esj(200, 30));
        aox(button);
        return button;
    }

    /// <summary>The file chosen, or null.</summary>
    public ajk h() { return g; }

    /// <summary>Adds a handler told how the list closed.</summary>
    public void a(EventHandler<el5> handler) { closing += handler; }

    void Close(cku result)
    {
        var parent = ag();
        if (parent != null) parent.g(this);
        if (closing != null) closing(this, new el5(result));
    }

    private sealed class b : eyp
    {
        private readonly string m_b;

        public b(string path) { m_b = path; }

        public void g0(string A_0)
        {
            if (A_0 == "Y" && File.Exists(m_b)) File.Delete(m_b);
        }
    }
}
