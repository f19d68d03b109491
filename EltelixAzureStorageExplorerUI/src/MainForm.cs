/*
 * Wires a small window to one BlobTransfer. Refresh lists the container behind the SAS URL into
 * the grid. Upload picks a local file and starts an asynchronous upload. Progress and completion
 * arrive as events, and the completion handler restores the buttons and reports the rate. Only on
 * success does it send Notification.UploadComplete and list the container again. Button actions
 * run through ShowErrors, so failures become message boxes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Eltelix.Azure.StorageExplorer;
using Eltelix.Azure.StorageExplorer.Model;

namespace Eltelix.Azure.StorageExplorerUI
{
    /// <summary>
    /// The main window: lists a container through its SAS URL, uploads a file to it and sends the
    /// upload-complete notification.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// One transfer object serves every upload, and its events are subscribed once in the
        /// constructor.
        /// </summary>
        private readonly BlobTransfer _blobTransfer = new BlobTransfer();
        private readonly TextBox _sasUrlBox = new TextBox { Width = 600 };
        private readonly TextBox _siteIdBox = new TextBox();
        private readonly TextBox _migrationIdBox = new TextBox();
        private readonly Button _uploadButton = new Button { Text = "Upload" };
        private readonly Button _cancelButton = new Button { Text = "Cancel", Enabled = false };
        private readonly ProgressBar _progressBar = new ProgressBar { Width = 300 };
        private readonly Label _statusLabel = new Label { AutoSize = true };
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// Set in Upload and read when the transfer completes. The Upload button stays disabled in
        /// between, so the path cannot be replaced mid-transfer.
        /// </summary>
        private string _uploadFile;

        public MainForm()
        {
            Text = "Azure Storage Explorer";
            Width = 900;
            Height = 500;

            Button refreshButton = new Button { Text = "Refresh" };
            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[]
            {
                new Label { Text = "SAS URL", AutoSize = true }, _sasUrlBox,
                new Label { Text = "Site id", AutoSize = true }, _siteIdBox,
                new Label { Text = "Migration id", AutoSize = true }, _migrationIdBox,
                refreshButton, _uploadButton, _cancelButton, _progressBar, _statusLabel
            });
            // The Fill grid is added before the Top panel, so the panel docks first and the grid
            // fills only the space below it.
            Controls.Add(_grid);
            Controls.Add(top);

            refreshButton.Click += (s, e) => ShowErrors(RefreshList);
            _uploadButton.Click += (s, e) => ShowErrors(Upload);
            _cancelButton.Click += (s, e) => _blobTransfer.CancelAsync();
            _blobTransfer.TransferProgressChanged += OnTransferProgressChanged;
            _blobTransfer.TransferCompleted += OnTransferCompleted;
        }

        /// <summary>
        /// Shows any exception from a button action in a message box captioned with the window
        /// title, so a malformed URL or storage error does not escape the click handler.
        /// </summary>
        private void ShowErrors(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void RefreshList()
        {
            _grid.DataSource = _blobTransfer.GetContainerList(new Uri(_sasUrlBox.Text));
        }

        private void Upload()
        {
            // Parsing before the dialog opens means a malformed URL fails before the user picks a
            // file.
            Uri sasUri = new Uri(_sasUrlBox.Text);

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _uploadFile = dialog.FileName;
            }

            _blobTransfer.Upload(_uploadFile, sasUri, CancellationToken.None);
            // The handlers below set these back, whatever the outcome.
            _uploadButton.Enabled = false;
            _cancelButton.Enabled = true;
        }

        private void OnTransferProgressChanged(object sender, TransferProgressChangedEventArgs e)
        {
            // Progress is a fraction of 1: 250 of 1000 bytes gives 0.25 and a bar value of 25 on
            // the default 0 to 100 range.
            _progressBar.Value = (int)(100 * e.Progress);
            _statusLabel.Text = $"{e.Progress:P0}, {e.BytesPerSecond / 1024:N0} KB/s, {e.TimeRemaining} left";
        }

        private void OnTransferCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _uploadButton.Enabled = true;
            _cancelButton.Enabled = false;

            // A cancelled or failed upload only reports its status. No file size, rate,
            // notification or refresh follows.
            if (e.Cancelled || e.Error != null)
            {
                _statusLabel.Text = e.Cancelled ? "Upload cancelled" : "Upload failed: " + e.Error.Message;
                return;
            }

            long size = new FileInfo(_uploadFile).Length;
            // UserState is a TimeSpan used as the upload's duration: 1,000,000 bytes over 0.5 s
            // gives "2000000". The same string goes to the notification as the rate.
            string rate = (size / ((TimeSpan)e.UserState).TotalSeconds).ToString();
            _statusLabel.Text = "Upload finished, " + rate + " bytes/s";
            Notification.UploadComplete(Path.GetFileName(_uploadFile), size, _sasUrlBox.Text, _siteIdBox.Text, rate, _migrationIdBox.Text);
            ShowErrors(RefreshList);
        }
    }
}
