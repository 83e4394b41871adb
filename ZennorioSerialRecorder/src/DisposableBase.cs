/*
 * Gives subclasses dispose-once behaviour: the first Dispose call, from any thread, runs
 * OnDispose, and every later call returns at once.
 */
using System;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public abstract class DisposableBase : IDisposable
    {
        private int _isDisposed;

        public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        protected void ThrowIfDisposed()
        {
            if (this.IsDisposed)
                throw new ObjectDisposedException(null);
        }

        public void Dispose()
        {
            bool didAlreadyDispose = Interlocked.Exchange(ref _isDisposed, 1) != 0;
            if (didAlreadyDispose)
                return;
            this.OnDispose();
        }

        protected abstract void OnDispose();
    }
}
