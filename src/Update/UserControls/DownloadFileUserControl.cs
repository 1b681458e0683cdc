/*
 * Shows one file download as a progress item. File starts an asynchronous WebClient download into
 * a folder and starts a stopwatch. ProgressChanged uses that stopwatch to refresh the bar and a
 * line of speed, size and remaining time. DownloadCompleted resets the stopwatch and raises
 * Completed unless the download was cancelled, passing along the WebClient's
 * AsyncCompletedEventArgs so a listener can read Error.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Controls;

namespace Update.UserControls
{
    /// <summary>
    /// Interaction logic for DownloadFileUserControl.xaml
    /// </summary>
    public partial class DownloadFileUserControl : UserControl
    {
        /// <summary>
        /// Raised after success and after failure, but not after cancellation; the EventArgs passed
        /// is the AsyncCompletedEventArgs of the download.
        /// </summary>
        public event EventHandler Completed;

        System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

        public DownloadFileUserControl()
        {
            InitializeComponent();
        }

        public string FileName { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The file is saved as name inside path. If an exception is thrown while setting up, its
        /// message is shown in the info line and Completed is not raised.
        /// </summary>
        public void File(Uri URI, string path, string name, string description)
        {
            try
            {
                FileName = name;
                Description = description;
                txtDownloadFile.Text = string.Format(Properties.Resources.Downloading, description);

                DownloadProgress.Value = 0;
                txtDownloadInfo.Text = Properties.Resources.Connecting;

                WebClient client = new WebClient();
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompleted);
                // Started before the request is issued, so elapsed time includes connecting and
                // the first speed readings come out low.
                stopWatch.Start();
                client.DownloadFileAsync(URI, Path.Combine(path, this.FileName));
            }
            catch (Exception e)
            {
                //Posible enlace erroneo
                txtDownloadInfo.Text = e.Message;
            }
        }

        /// <summary>
        /// Remaining time is elapsed seconds per MB received times the MB still to come, rounded to
        /// whole seconds: after 10 s with 2 MB of 10 MB it is 10 / 2 × 8 = 40 s. With nothing
        /// received yet it is 0.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgress.Value = e.ProgressPercentage;

            //Tamaño recibido hasta el momento
            double sof_size = e.BytesReceived / 1024d / 1024d;

            //Tamaño total en mb
            double eof_size = e.TotalBytesToReceive / 1024d / 1024d;

            //Tiempo restante
            double time_remaining = sof_size > 0 ? Convert.ToInt32((stopWatch.Elapsed.TotalSeconds / sof_size) * (eof_size - sof_size)) : 0;

            // Speed is KB per second over the whole elapsed time, so 2048 KB in 10 s shows as
            // 204.80. The four values fill the RemainingTime format in this order: speed, MB
            // received, MB total, remaining time.
            txtDownloadInfo.Text = String.Format(Properties.Resources.RemainingTime, ((e.BytesReceived / 1024d) / stopWatch.Elapsed.TotalSeconds).ToString("#,##0.00"), sof_size.ToString("#,##0.00"), eof_size.ToString("#,##0.00"), TimeSpan.FromSeconds(time_remaining));
        }

        private void DownloadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Reset also stops the stopwatch, so a later File call on the same control times from
            // zero.
            stopWatch.Reset();

            if (e.Cancelled)
            {
                System.Console.WriteLine("Cancelled");
                return;
            }
            Completed?.Invoke(this, e);
       }
    }
}
