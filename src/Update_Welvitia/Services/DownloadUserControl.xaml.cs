/*
 * Shows one file download: File fills the labels, wires a WebClient's progress and completion
 * events and starts an asynchronous download to path combined with name. ProgressChanged updates
 * the bar and a speed, size and remaining-time text using a shared Stopwatch. DownloadCompleted
 * resets the timer, raises Completed unless cancelled, and removes the control from its parent
 * StackPanel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Update_Welvitia.Services
{
    /// <summary>
    /// Lógica de interacción para DownloadUserControl.xaml
    /// </summary>
    public partial class DownloadUserControl : UserControl
    {
        private Stopwatch sw = new Stopwatch();

        public event EventHandler Completed;

        public DownloadUserControl()
        {
            InitializeComponent();
        }

        public string FileName { get; set; }
        /// <summary>
        /// Contains no await, so the returned task completes right after the download is queued;
        /// callers must use Completed to learn when the file has arrived.
        /// </summary>
        public async Task File(Uri URI, string path, string name, string description)
        {
            try
            {
                FileName = name;

                txtDownloadFile.Text = string.Format("Download: {0}", description);
                this.DownloadProgress.Value = 0;
                this.txtDownloadInfo.Text = "Connecting...";

                var client = new WebClient();

                client.DownloadProgressChanged += ProgressChanged;
                client.DownloadFileCompleted += DownloadCompleted;

                sw.Start();

                Console.WriteLine(string.Format("Download: {0} - {1}", FileName, DateTime.Now));

                client.DownloadFileAsync(URI, System.IO.Path.Combine(path, FileName));
            }
            catch (Exception ex)
            {
                // Only exceptions thrown before the download starts land here; errors during the
                // transfer are reported to DownloadCompleted instead.
                txtDownloadInfo.Text = ex.Message;
            }
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgress.Value = e.ProgressPercentage;

            var megaReceived = e.BytesReceived / 1024d / 1024d;

            var megaTotal = e.TotalBytesToReceive / 1024d / 1024d;

            // Estimates seconds left from the average rate so far: 20 s elapsed for 2 MB of 10 MB
            // gives 20 / 2 * 8 = 80 s; nothing received yet yields 0 rather than dividing by zero.
            var remainingSeconds = megaReceived > 0 ? Convert.ToInt32(sw.Elapsed.TotalSeconds / megaReceived * (megaTotal - megaReceived)) : 0;

            txtDownloadInfo.Text = string.Format("{0} kb/s - {1} Mb - {2} Mb - {3} remaining time",
                (e.BytesReceived / 1024d / sw.Elapsed.TotalSeconds).ToString("0.00"),
                megaReceived.ToString("0.00"),
                megaTotal.ToString("0.00"),
                TimeSpan.FromSeconds(remainingSeconds));
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            sw.Reset();
            if (e.Cancelled)
            {
                Console.WriteLine("Cancelled");
            }
            else
            {
                Completed?.Invoke(this,e);
            }

            try
            {
                ((Parent as StackPanel).Children).Remove(this);
            }
            catch { }
        }

       
    }
}
