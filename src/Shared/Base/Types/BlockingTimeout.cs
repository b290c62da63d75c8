using System;
using System.Threading;

namespace Shared.Base.Types
{
    // Not parallel safe, must be synchronized externally
    internal class BlockingTimeout
    {
        private const int DefaultTimeout = 1000;

        private readonly int _maxTimeout;

        private CancellationTokenSource _timeoutCancellationTokenSource = new CancellationTokenSource();

        private int _currentTimeout = DefaultTimeout;

        public BlockingTimeout(int maxTimeout = 16 * 1000)
        {
            _maxTimeout = maxTimeout;
        }

        public void Cancel()
        {
            _timeoutCancellationTokenSource.Cancel();
        }

        /*
            A timeout occurs after currentTimeout, currentTimeout will doubled every time a timeout occurs
            if Cancel is called during a timeout, a OperationCancelled exception will be thrown.
            The timeout is reset if Reset is called
         */
        public void Timeout()
        {
            Debug.Log.Debug("Starting timeout");
            var didCancel = _timeoutCancellationTokenSource.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(_currentTimeout));

            if (didCancel)
            {
                Debug.Log.Debug("Timeout was cancelled!");
                _timeoutCancellationTokenSource = new CancellationTokenSource();
                throw new OperationCanceledException();
            }

            _currentTimeout *= 2;

            if (_currentTimeout > _maxTimeout)
                _currentTimeout = _maxTimeout;

            Debug.Log.Debug($"Timeout increased to '{_currentTimeout}'");
        }

        public void Reset()
        {
            Debug.Log.Debug($"Timeout was reset to default value '{DefaultTimeout}'");
            _currentTimeout = DefaultTimeout;
        }
    }
}
