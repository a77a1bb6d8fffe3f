/*
 * Stand-in for SFML.Net's window assembly (not SFML): the disposable base of SFML's objects.
 */
using System;

namespace SFML.Window
{
    public abstract class ObjectBase : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose() { Disposed = true; }
    }
}
