/*
 * Lists the block blobs in a container reached through a SAS URI, and uploads one local file to it
 * asynchronously, reporting progress and completion as events. Upload opens the file and wraps it
 * in a ProgressStream. It then stores the AsyncOperation and a stopwatch, and starts
 * BeginUploadFromStream with a state object that holds the blob and the stream. Each progress
 * notification becomes event args with a speed taken from a rolling window of samples, and is
 * posted through the AsyncOperation. When the upload ends, the callback closes the stream, ends
 * the call and posts TransferCompleted with any error, the cancel flag and the elapsed time. Each
 * Upload overwrites the instance's fields, and CancelAsync needs a prior Upload to read the stored
 * async result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Eltelix.Azure.StorageExplorer.Model;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Eltelix.Azure.StorageExplorer
{
    public class BlobTransfer
    {
        /// <summary>
        /// Parallel sample windows of at most 200 entries: the same index holds a timestamp in
        /// ticks and the byte count reported at that moment.
        /// </summary>
        private readonly Queue<long> _timeQueue = new Queue<long>(200);
        private readonly Queue<long> _bytesQueue = new Queue<long>(200);

        private ICancellableAsyncResult _asyncResult;
        private AsyncOperation _asyncOp;
        private Stopwatch _elapsedStopwatch;
        private CloudBlockBlob _uploadBlob;

        public event AsyncCompletedEventHandler TransferCompleted;
        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

        public BlobTransfer()
        {
            // These ServicePointManager settings are process-wide, so creating any instance
            // changes them for every HTTP connection in the app. With 4 processors the default
            // connection limit becomes 32, and the 100-Continue handshake is skipped before
            // request bodies are sent.
            ServicePointManager.DefaultConnectionLimit = Environment.ProcessorCount * 8;
            ServicePointManager.Expect100Continue = false;
        }

        public List<BlobInfo> GetContainerList(Uri sasUri)
        {
            CloudBlobContainer container = new CloudBlobContainer(sasUri);

            // The flat listing includes blobs under virtual directories with their full names, and
            // the type filter drops every blob that is not a block blob.
            return container.ListBlobs(useFlatBlobListing:true)
                .OfType<CloudBlockBlob>()
                .Select(b => new BlobInfo
                {
                    Name = b.Name,
                    DateModified = b.Properties.LastModified,
                    Size = b.Properties.Length
                }).ToList();
        }

        public void Upload(string filename, Uri sasUri, CancellationToken token)
        {
            CloudBlobContainer container = new CloudBlobContainer(sasUri);

            // Only the file name is used as the blob name, e.g. C:\data\a.txt becomes "a.txt", so
            // uploading a file with the same name replaces that blob.
            _uploadBlob = container.GetBlockBlobReference(Path.GetFileName(filename));

            // Not disposed here; the completion callback closes the ProgressStream held in the
            // state.
            FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            ProgressStream progressStream = new ProgressStream(fileStream);
            progressStream.ProgressChanged += ProgressStreamOnProgressChanged;
            progressStream.SetLength(fileStream.Length);

            // One thread means blocks are read and sent one after another, so reported byte counts
            // rise steadily, which CalculateSpeed relies on.
            BlobRequestOptions options = new BlobRequestOptions
            {
                ParallelOperationThreadCount = 1
            };

            // Captures the caller's SynchronizationContext, so the posted progress and completion
            // handlers run there, e.g. on the UI thread.
            _asyncOp = AsyncOperationManager.CreateOperation(_uploadBlob);
            _elapsedStopwatch = Stopwatch.StartNew();

            _asyncResult = _uploadBlob.BeginUploadFromStream(progressStream, fileStream.Length, null, options, null,
                BlobTransferCompletedCallback, new BlobTransferAsyncState(_uploadBlob, progressStream));
        }

        /// <summary>
        /// The flag is set before Cancel so that the progress handler stops reading and the
        /// completion args report Cancelled as true.
        /// </summary>
        public void CancelAsync()
        {
            ((BlobTransferAsyncState)_asyncResult.AsyncState).Cancelled = true;

            _asyncResult.Cancel();
        }

        private void BlobTransferCompletedCallback(IAsyncResult result)
        {
            BlobTransferAsyncState state = (BlobTransferAsyncState)result.AsyncState;

            ICloudBlob blob = state.Blob;

            Stream stream = state.Stream;
            // Stopped before either branch, so success and failure report the same elapsed time.
            _elapsedStopwatch.Stop();

            try
            {
                // Closed before EndUploadFromStream so the file is released even when ending the
                // upload throws.
                stream.Close();
                blob.EndUploadFromStream(result);

                AsyncCompletedEventArgs args = new AsyncCompletedEventArgs(null, state.Cancelled, _elapsedStopwatch.Elapsed);
                // PostOperationCompleted also ends the AsyncOperation; the elapsed TimeSpan is
                // passed as the user state.
                _asyncOp.PostOperationCompleted(e => OnTransferCompleted((AsyncCompletedEventArgs)e), args);
            }
            catch (Exception ex)
            {
                // An error is reported with the exception attached, as cancelled after a cancel,
                // e.g. the closed stream's error when a cancel closed it.
                AsyncCompletedEventArgs args = new AsyncCompletedEventArgs(ex, state.Cancelled, _elapsedStopwatch.Elapsed);
                _asyncOp.PostOperationCompleted(e => OnTransferCompleted((AsyncCompletedEventArgs)e), args);
            }
        }

        private void ProgressStreamOnProgressChanged(object sender, TransferProgressChangedEventArgs e)
        {
            // Fraction between 0 and 1, e.g. 512 of 2048 bytes gives 0.25; an empty file gives
            // 0/0.0, which is NaN.
            double progress = e.BytesTransferred / (double)e.TotalBytesToTransfer;

            // Reads start before BeginUploadFromStream returns and sets _asyncResult. After a
            // cancel, closing the stream ends the upload at its next read.
            if (_asyncResult != null && ((BlobTransferAsyncState) _asyncResult.AsyncState).Cancelled)
            {
                ((Stream)sender).Close();
            }

            TransferProgressChangedEventArgs args = new TransferProgressChangedEventArgs(e.BytesTransferred, e.TotalBytesToTransfer, CalculateSpeed(e.BytesTransferred), progress, _elapsedStopwatch.Elapsed);
            _asyncOp.Post(e2 => OnProgressChanged((TransferProgressChangedEventArgs)e2), args);
        }

        /// <summary>
        /// Speed is the byte span divided by the time span across the window. For example, samples
        /// of 0 bytes at 0 s, 500,000 at 1 s and 1,000,000 at 2 s give 500,000 bytes per second.
        /// The first two calls return 0.
        /// </summary>
        private double CalculateSpeed(long bytesSent)
        {
            double speedInBytes = 0;

            // A count below the window's maximum means a new transfer has started, so the old
            // samples are discarded.
            if (_bytesQueue.Any() && bytesSent < _bytesQueue.Max())
            {
                _bytesQueue.Clear();
                _timeQueue.Clear();
            }

            // Drops the oldest pair so the window stays at 200 samples.
            if (_timeQueue.Count >= 200)
            {
                _timeQueue.Dequeue();
                _bytesQueue.Dequeue();
            }

            _timeQueue.Enqueue(DateTime.Now.Ticks);
            _bytesQueue.Enqueue(bytesSent);

            if (_timeQueue.Count > 2)
            {
                speedInBytes = (_bytesQueue.Max() - _bytesQueue.Min()) / TimeSpan.FromTicks(_timeQueue.Max() - _timeQueue.Min()).TotalSeconds;
            }

            return speedInBytes;
        }

        private void OnProgressChanged(TransferProgressChangedEventArgs args)
        {
            TransferProgressChanged?.Invoke(this, args);
        }

        private void OnTransferCompleted(AsyncCompletedEventArgs args)
        {
            TransferCompleted?.Invoke(this, args);
        }

        /// <summary>
        /// Per-upload state passed as the async state; the Cancelled flag is shared by CancelAsync,
        /// the progress handler and the completion callback.
        /// </summary>
        private class BlobTransferAsyncState
        {
            public ICloudBlob Blob;
            public Stream Stream;
            public DateTime Started;
            public bool Cancelled;

            public BlobTransferAsyncState(ICloudBlob blob, Stream stream)
                : this(blob, stream, DateTime.Now)
            {
            }

            public BlobTransferAsyncState(ICloudBlob blob, Stream stream, DateTime started)
            {
                Blob = blob;
                Stream = stream;
                Started = started;
                Cancelled = false;
            }
        }
    }

}
