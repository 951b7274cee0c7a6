/*
 * Base class for the dispose pattern. Dispose() and the finalizer both route into the subclass's
 * Dispose(bool) at most once, passing true or false. Subclasses call VerifyObjectNotDisposed to
 * guard their members.
 */
using System;
using System.Runtime.Serialization;

namespace Camera.Common
{
    /// <summary>
    /// Provides an implementation of the Disposable pattern
    /// </summary>
    [DataContract]
    public abstract class DisposableBase : IDisposable
    {
        private bool isDisposed;

        protected abstract void Dispose(bool disposing);

        ~DisposableBase()
        {
            if (!isDisposed)
            {
                Dispose(false);
                // The flag is set only after Dispose(bool) returns.
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                Dispose(true);
                isDisposed = true;
                // After explicit disposal the finalizer does no further work.
                GC.SuppressFinalize(this);
            }
        }

        protected void VerifyObjectNotDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
