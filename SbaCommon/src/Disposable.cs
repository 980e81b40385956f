using System;

namespace SbaCommon
{
    /// <summary>
    /// Base for classes that own resources: Dispose calls DisposeManaged and then
    /// DisposeUnmanaged, once; later calls do nothing.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            DisposeManaged();
            DisposeUnmanaged();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases managed resources such as servers, watchers and other disposables.
        /// </summary>
        public virtual void DisposeManaged()
        {
        }

        /// <summary>
        /// Releases native handles.
        /// </summary>
        public virtual void DisposeUnmanaged()
        {
        }
    }
}
