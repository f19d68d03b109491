/*
 * Exercises BlobTransfer against the local storage emulator, in a fresh container with its own SAS
 * URL for each test instance. Run starts an upload, signals _uploadReturned once Upload has
 * returned, and waits up to 60 seconds for TransferCompleted. The tests check block-blob listing,
 * progress figures, cancellation from a progress handler, an error from a deleted container and
 * the time-remaining arithmetic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Eltelix.Azure.StorageExplorer;
using Eltelix.Azure.StorageExplorer.Model;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Eltelix.Azure.StorageExplorer.Tests
{
    public class BlobTransferTests
    {
        private readonly CloudBlobContainer _container;
        private readonly Uri _sasUri;
        /// <summary>
        /// Set by Run right after Upload returns. The cancel test's handler waits on it, so
        /// CancelAsync runs after Upload has returned, as it would when events arrive on a UI
        /// thread.
        /// </summary>
        private readonly ManualResetEventSlim _uploadReturned = new ManualResetEventSlim();

        public BlobTransferTests()
        {
            // A GUID in "N" form is 32 lowercase hex digits with no hyphens. Container names
            // accept that, and each test gets its own container.
            _container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient()
                .GetContainerReference("test" + Guid.NewGuid().ToString("N"));
            _container.Create();
            // List is needed by GetContainerList, and Write and Create by the upload. The
            // signature lasts one hour.
            string sas = _container.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write |
                              SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Create,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(1)
            });
            // The SAS string is a query beginning with "?", so appending it to the container URI
            // gives a usable URL.
            _sasUri = new Uri(_container.Uri + sas);
        }

        [Fact]
        public void GetContainerListGivesBlockBlobsOnly()
        {
            _container.GetBlockBlobReference("a.txt").UploadText("abc");
            _container.GetBlockBlobReference("dir/b.txt").UploadText("hello");
            // Page blobs take a size in multiples of 512. This one must not appear in the list.
            _container.GetPageBlobReference("page").Create(512);

            List<BlobInfo> list = new BlobTransfer().GetContainerList(_sasUri);

            // Sorting removes any dependence on listing order. "dir/b.txt" shows nested blobs come
            // back flat, under their full names.
            Assert.Equal(new[] { "a.txt:3", "dir/b.txt:5" }, list.Select(b => b.Name + ":" + b.Size).OrderBy(s => s));
        }

        [Fact]
        public void UploadReportsProgressAndCompletes()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "small.bin");
            File.WriteAllBytes(file, new byte[1000]);
            List<TransferProgressChangedEventArgs> events = new List<TransferProgressChangedEventArgs>();
            BlobTransfer transfer = new BlobTransfer();
            // Without a UI synchronization context, events may arrive on pool threads, hence the
            // lock.
            transfer.TransferProgressChanged += (s, e) => { lock (events) events.Add(e); };

            AsyncCompletedEventArgs completed;
            // Another reader holding the file open lets it be read, not written.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                completed = Run(transfer, file);
            }

            Assert.Null(completed.Error);
            Assert.False(completed.Cancelled);
            Assert.IsType<TimeSpan>(completed.UserState);
            lock (events)
            {
                Assert.All(events, e => Assert.Equal(1000, e.TotalBytesToTransfer));
                // Ordering by bytes sent finds the final report even if events were recorded out
                // of order.
                TransferProgressChangedEventArgs last = events.OrderBy(e => e.BytesTransferred).Last();
                Assert.Equal(1000, last.BytesTransferred);
                Assert.Equal(1, last.Progress);
            }
            BlobInfo blob = Assert.Single(transfer.GetContainerList(_sasUri));
            Assert.Equal("small.bin", blob.Name);
            Assert.Equal(1000, blob.Size);
        }

        [Fact]
        public void CancelAsyncFromProgressCompletesAsCancelled()
        {
            string file = Path.GetTempFileName();
            // Eight MiB gives the upload several progress reports, so the first one can cancel it
            // before it finishes.
            File.WriteAllBytes(file, new byte[8 * 1024 * 1024]);
            BlobTransfer transfer = new BlobTransfer();
            int calls = 0;
            transfer.TransferProgressChanged += (s, e) =>
            {
                // Interlocked keeps concurrent handler calls from both cancelling; only the first
                // call does.
                if (Interlocked.Increment(ref calls) == 1)
                {
                    // A UI thread runs the event after Upload has returned; a pool thread may not.
                    _uploadReturned.Wait();
                    transfer.CancelAsync();
                }
            };

            Assert.True(Run(transfer, file).Cancelled);
        }

        [Fact]
        public void UploadToMissingContainerCompletesWithError()
        {
            // With the container gone, the upload must end with a StorageException rather than as
            // cancelled.
            _container.Delete();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");

            AsyncCompletedEventArgs completed = Run(new BlobTransfer(), file);

            Assert.IsType<StorageException>(completed.Error);
            Assert.False(completed.Cancelled);
        }

        [Fact]
        public void TimeRemainingIsWholeSecondsAtLeastOneBytePerSecond()
        {
            // Each expected value is the second argument minus the first, divided by the third,
            // with that rate taken as at least 1. So 10,000,000 / 2,000,000 = 5, 10 / 3 truncates
            // to 3, and 7 / max(0, 1) = 7.
            Assert.Equal(TimeSpan.FromSeconds(5), new TransferProgressChangedEventArgs(0, 10000000, 2000000, 0, TimeSpan.Zero).TimeRemaining);
            Assert.Equal(TimeSpan.FromSeconds(3), new TransferProgressChangedEventArgs(2, 12, 3, 0, TimeSpan.Zero).TimeRemaining);
            Assert.Equal(TimeSpan.FromSeconds(7), new TransferProgressChangedEventArgs(3, 10, 0, 0, TimeSpan.Zero).TimeRemaining);
        }

        private AsyncCompletedEventArgs Run(BlobTransfer transfer, string file)
        {
            AsyncCompletedEventArgs completed = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // Each call adds another handler to the given transfer.
            transfer.TransferCompleted += (s, e) => { completed = e; done.Set(); };

            transfer.Upload(file, _sasUri, CancellationToken.None);
            _uploadReturned.Set();

            // A transfer that never completes fails the test here instead of hanging it.
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no completion event");
            return completed;
        }
    }
}
