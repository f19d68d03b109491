/*
 * Carries one progress report: bytes sent and total, speed, fraction done and elapsed time, plus a
 * derived estimate of the time remaining.
 */
using System;

namespace Eltelix.Azure.StorageExplorer.Model
{
    public class TransferProgressChangedEventArgs : EventArgs
    {
        public long BytesTransferred { get; set; }
        public long TotalBytesToTransfer { get; set; }

        public double BytesPerSecond { get; set; }
        public double Progress { get; set; }
        public TimeSpan ElapsedTime { get; set; }

        /// <summary>
        /// Divides the remaining bytes by the speed and truncates the result to whole seconds. For
        /// example, 3,000,000 bytes left at 1,000,000 bytes per second gives 3 seconds. A zero
        /// speed counts as 1 byte per second, so the estimate equals the number of bytes left.
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get
            {
                return new TimeSpan(0, 0, (int) ((TotalBytesToTransfer - BytesTransferred) /
                                          (BytesPerSecond == 0 ? 1 : BytesPerSecond)));
            }
        }

        public TransferProgressChangedEventArgs(long bytesTransferred, long totalBytesToTransfer, double bytesPerSecond, double progress, TimeSpan elapsedTime)
            : this(bytesTransferred, totalBytesToTransfer)
        {
            BytesPerSecond = bytesPerSecond;
            Progress = progress;
            ElapsedTime = elapsedTime;
        }

        public TransferProgressChangedEventArgs(long bytesTransferred, long totalBytesToTransfer)
        {
            BytesTransferred = bytesTransferred;
            TotalBytesToTransfer = totalBytesToTransfer;
        }
    }
}
