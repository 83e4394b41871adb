/*
 * Derives a device status from when data and limit alerts were last marked, and reports when it
 * changes. The marks and the status check share one lock, and timestamps come from a millisecond
 * tick count.
 */
using System;

namespace PullingCollect
{
    internal class DeviceStatusTracker
    {
        private readonly object syncLock = new object();

        private const int AlertDurationMS = 2000;

        private long lastReadMs;
        private long lastAlertMs;

        private static long ElapsedMilliseconds => Util.TickCount;

        internal void MarkDataRead()
        {
            lock (syncLock)
            {
                lastReadMs = ElapsedMilliseconds;
            }
        }

        internal void MarkDataAlert()
        {
            lock (syncLock)
            {
                lastAlertMs = ElapsedMilliseconds;
            }
        }

        private Status lastStatus;

        /// <summary>
        /// Gives NoData when nothing has been read for 2000 ms or more; otherwise LimitAlert if an
        /// alert was marked within the last 2000 ms, else Alive. E.g. a read 500 ms ago and an
        /// alert 1500 ms ago give LimitAlert. Returns true only when the status differs from the
        /// previous call's, which starts as Alive.
        /// </summary>
        internal bool HasStatusChanged(out Status newStatus)
        {
            // now is read before taking the lock, so a mark made while waiting can be later than
            // now; the negative difference then counts as recent.
            long now = ElapsedMilliseconds;
            lock (syncLock)
            {
                long diffRead = now - lastReadMs;
                if (diffRead >= AlertDurationMS)
                {
                    Status oldStatus = lastStatus;
                    return (newStatus = lastStatus = Status.NoData) != oldStatus;
                }

                long diffAlert = now - lastAlertMs;
                bool hasLimitAlert = diffAlert <= AlertDurationMS;

                Status oldStatus_ = lastStatus;
                return (newStatus = lastStatus = (hasLimitAlert ? Status.LimitAlert : Status.Alive)) != oldStatus_;
            }
        }

        internal enum Status
        {
            Alive,
            LimitAlert,
            NoData,
        }

        internal static string ToString(Status status)
        {
            return status.ToString();
        }

        internal static Status Parse(string statusString)
        {
            return (Status)Enum.Parse(typeof(Status), statusString);
        }
    }
}
