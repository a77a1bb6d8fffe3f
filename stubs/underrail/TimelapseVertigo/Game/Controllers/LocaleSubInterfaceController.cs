/*
 * Stand-in for the game's LocaleSubInterfaceController<TWindow, TModel> (not the real game): runs
 * one of the world screen's windows (dialog, trade...) over its model: m_b is its state (open or
 * closed, ae()), c the window it shows, b(bool) whether the window holds the game's input, ad() closes it (a controller
 * with a close of its own closes through that).
 */
namespace TimelapseVertigo.Game.Controllers
{
    public class LocaleSubInterfaceController<TWindow, TModel> where TWindow : class
    {
        protected y5 m_b;
        protected TWindow c;
        bool modal = true;

        /// <summary>The window's state, open (bmq) or closed (bmp).</summary>
        public y5 ae()
        {
            return m_b;
        }

        /// <summary>Sets whether the window holds the game's input while open.</summary>
        public void b(bool value)
        {
            modal = value;
        }

        /// <summary>Closes the window.</summary>
        public virtual void ad()
        {
            m_b = y5.bmp;
            c = null;
        }
    }
}
