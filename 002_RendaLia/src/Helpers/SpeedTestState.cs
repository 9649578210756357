/*
 * Holds an on/off flag and a consecutive-failure count behind one lock. RecordSuccess zeroes the
 * count, and RecordFailure raises it and, on the third failure in a row, zeroes it and switches
 * the flag off. OnAutoEnabledChanged fires only when the flag actually changes.
 */
using System;

namespace RendaLia.Helpers
{
    public class SpeedTestState
    {
        public readonly int MaxConsecutiveFailures = 3;
        private bool _isAutoEnabled = true;
        private int _consecutiveFailures = 0;
        private readonly object _lock = new();

        public event Action<bool>? OnAutoEnabledChanged;

        public bool IsAutoEnabled
        {
            get => _isAutoEnabled;
            set
            {
                lock (_lock)
                {
                    if (_isAutoEnabled != value)
                    {
                        _isAutoEnabled = value;
                        OnAutoEnabledChanged?.Invoke(value);
                    }
                }
            }
        }

        public void RecordFailure()
        {
            lock (_lock)
            {
                _consecutiveFailures++;
                if (_consecutiveFailures >= MaxConsecutiveFailures)
                {
                    _consecutiveFailures = 0;
                    // The setter takes the same lock again, which a Monitor allows on the same
                    // thread, so the event runs while the lock is held.
                    IsAutoEnabled = false;
                }
            }
        }

        public void RecordSuccess()
        {
            lock (_lock)
            {
                _consecutiveFailures = 0;
            }
        }
    }
}
