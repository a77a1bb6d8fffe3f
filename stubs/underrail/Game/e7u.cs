/*
 * Stand-in for the game's type e7u (not the real game): the character file list. Its nested b is
 * the confirmation behind the delete button: it holds the file's path and deletes it when the
 * player answers Y.
 */
using System.IO;

public class e7u : euz
{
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
