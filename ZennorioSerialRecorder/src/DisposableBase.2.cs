/*
 * Subclasses put their cleanup in OnDispose. Dispose runs it at most once, and ThrowIfDisposed
 * lets members refuse calls after that.
 */
using System;
using System.Threading;

namespace Zennorio.SerialRecorder
{
    public abstract class DisposableBase : IDisposable
    {
        private int _isDisposed = 0;

        public bool IsDisposed => Interlocked.CompareExchange(ref _isDisposed, 0, 0) != 0;

        protected void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(null);
        }

        // Can be called safely multiple times (thread safe).
        public void Dispose()
        {
            // Only the first caller swaps 0 to 1 and gets to run OnDispose. The flag is set before
            // cleanup starts, so if OnDispose throws, later calls will not try it again.
            bool oldValue = Interlocked.Exchange(ref _isDisposed, 1) != 0;
            if (oldValue)
                return; // Already disposed.

            OnDispose();
        }

        protected abstract void OnDispose();
    }
}
