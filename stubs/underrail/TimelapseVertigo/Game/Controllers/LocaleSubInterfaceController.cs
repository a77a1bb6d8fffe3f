/*
 * Stand-in for the game's LocaleSubInterfaceController<TModel, TWindow> (not the real game): runs
 * one of the world screen's windows (dialog, trade...): b is its state, c the window it shows,
 * ad() closes it.
 */
namespace TimelapseVertigo.Game.Controllers
{
    public class LocaleSubInterfaceController<TModel, TWindow> where TWindow : class
    {
        protected y5 b;
        protected TWindow c;

        /// <summary>Closes the window.</summary>
        public void ad()
        {
            b = y5.bmp;
            c = null;
        }
    }
}
