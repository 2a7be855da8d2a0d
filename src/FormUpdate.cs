/*
 * A WebClient saves the download into the temp folder while its progress events move the bar, and
 * the completion handler and OnFormClosing share the downloaded flag. When forceUpdate is set,
 * closing the form before the download completes, by the user or after an error, ends the whole
 * program.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace JalleDor
{
    /// <summary>
    /// Downloads the installer with progress, starts it and exits; closed before that, it cancels.
    /// </summary>
    public class FormUpdate : Form
    {
        readonly WebClient client = new WebClient();
        readonly bool forceUpdate;
        bool downloaded;

        public FormUpdate(string downloadUrl, bool forceUpdate)
        {
            this.forceUpdate = forceUpdate;
            Text = "Update";
            ClientSize = new Size(400, 30);
            var progress = new ProgressBar { Dock = DockStyle.Fill };
            Controls.Add(progress);
            string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(downloadUrl).LocalPath));
            client.DownloadProgressChanged += (s, e) => progress.Value = e.ProgressPercentage;
            client.DownloadFileCompleted += (s, e) =>
            {
                if (e.Error != null)
                    Close();
                else if (!e.Cancelled)
                {
                    downloaded = true;
                    Process.Start(file);
                    // Not Application.Exit, which leaves Mono's main loop running under a modal dialog.
                    Environment.Exit(0);
                }
            };
            Shown += (s, e) => client.DownloadFileAsync(new Uri(downloadUrl), file);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!downloaded)
            {
                // Cancelling makes the completion handler see Cancelled, so it neither starts the
                // file nor exits.
                client.CancelAsync();
                if (forceUpdate)
                    Environment.Exit(0);
            }
            base.OnFormClosing(e);
        }
    }
}
