/*
 * A countdown latch: a wait handle that becomes signaled when a counter reaches zero. Tick
 * decrements atomically, Reset re-arms the latch with a new count, and Dispose releases the event,
 * after which Tick, Handle and Reset throw ObjectDisposedException.
 */
using System;
using System.Threading;

namespace Nordetra.Kernel.Threading {
    public class CountdownLatch : IDisposable {

        private int _count;
        private volatile bool _disposed;
        private ManualResetEvent _handle = new ManualResetEvent(false);

        /// <summary>
        /// A count of zero starts signaled, so waiters pass at once.
        /// </summary>
        public CountdownLatch(int count) {
            this._count = count;
            if (count == 0) {
                _handle.Set();
            } else {
                _handle.Reset();
            }
        }

        public int Count {
            get { return _count; }
        }

        public int Tick() {
            if (_disposed) {
                throw new ObjectDisposedException("CoundownLatch");
            }

            // Signals only on the decrement that lands exactly on zero: with count 3, ticks return
            // 2, 1 and 0, and the third one sets the handle.
            int remainder = Interlocked.Decrement(ref _count);
            if (remainder == 0) {
                _handle.Set();
            }
            return remainder;
        }

        public WaitHandle Handle {
            get {
                if (_disposed) {
                    throw new ObjectDisposedException("CoundownLatch");
                }
                return _handle;
            }
        }

        public void Reset(int count) {
            if (_disposed) {
                throw new ObjectDisposedException("CoundownLatch");
            }
            // Same rule as the constructor: zero signals, and any other count makes waiters block
            // again.
            _count = count;
            if (count == 0) {
                _handle.Set();
            } else {
                _handle.Reset();
            }
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                if (!_disposed) {
                    if (_handle != null) {
                        _handle.Dispose();
                        _handle = null;
                    }
                    _disposed = true;
                }
            }
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion


        /// <summary>
        /// Dispose(false) does nothing, so the finalizer leaves the event to its own finalization.
        /// </summary>
        ~CountdownLatch() {
            Dispose(false);
        }
    }

}
