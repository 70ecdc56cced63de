/*
 * A window shows one row per dataset download task, with its status text and its last progress
 * message, and refreshes whenever a task or the manager raises an event. The handlers may run on
 * worker threads, so they only queue RefreshView onto the UI thread. Progress messages wait in a
 * concurrent dictionary, keyed by task, until the UI thread reads them. Closing the form cancels
 * all downloads.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using WeighbridgeModule.Model.DownloadManager;

namespace WeighbridgeModule
{
    /// <summary>
    /// Lists each dataset with its download status and latest progress, kept current from the
    /// tasks' events, and lets the user download one again.
    /// </summary>
    class MainForm : Form
    {
        private readonly DatasetDownloadManager m_manager;
        private readonly ListView m_list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label m_readyLabel = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// Written by the progress handlers and read in RefreshView; a task with no progress yet
        /// shows an empty cell.
        /// </summary>
        private readonly ConcurrentDictionary<DatasetDownloadTask, string> m_progress = new ConcurrentDictionary<DatasetDownloadTask, string>();

        public MainForm(DatasetDownloadManager manager)
        {
            this.m_manager = manager;
            this.Text = $"Weighbridge - {Program.InstallationSettings.ScaleSiteName} - {manager.Session.Token.User.UserName}";
            this.ClientSize = new Size(980, 360);

            this.m_list.Columns.Add("Dataset", 240);
            this.m_list.Columns.Add("Status", 480);
            this.m_list.Columns.Add("Progress", 240);
            foreach (DatasetDownloadTask task in manager.Items)
            {
                this.m_list.Items.Add(new ListViewItem(new[] { task.Title, "", "" }) { Tag = task });
                task.StatusChanged += this.OnTaskChanged;
                task.DownloadCountUpdated += this.OnTaskChanged;
                task.ProgressChanged += (s, e) =>
                {
                    // The message is stored before the refresh is queued, so the queued
                    // RefreshView sees it.
                    this.m_progress[task] = e.Message;
                    this.OnTaskChanged(s, e);
                };
            }
            manager.StatusChanged += this.OnTaskChanged;

            var downloadAgain = new Button { Text = "Download again", AutoSize = true };
            // Does nothing when no row is selected; otherwise restarts the selected task.
            downloadAgain.Click += (s, e) => (this.m_list.SelectedItems.Count > 0 ? (DatasetDownloadTask)this.m_list.SelectedItems[0].Tag : null)?.StartDownload();
            var allCustomers = new Button { Text = "Download all customers again", AutoSize = true };
            allCustomers.Click += (s, e) =>
            {
                // The reset runs before the start, so the new download begins with the cleared
                // time.
                manager.CustomerDownloader.ResetLatestUpdatedTime();
                manager.CustomerDownloader.StartDownload();
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            buttons.Controls.AddRange(new Control[] { downloadAgain, allCustomers });

            // WinForms docks the last-added control first, so the button bar and the label claim
            // their edges and the list fills what is left.
            this.Controls.Add(this.m_list);
            this.Controls.Add(this.m_readyLabel);
            this.Controls.Add(buttons);
            this.Load += (s, e) => this.RefreshView();
            this.FormClosing += (s, e) => manager.CancelAll();
        }

        private void OnTaskChanged(object sender, EventArgs e)
        {
            // BeginInvoke needs a window handle, so events raised before the handle exists are
            // dropped; the refresh on Load covers them.
            if (this.IsHandleCreated)
            {
                this.BeginInvoke((MethodInvoker)this.RefreshView);
            }
        }

        private void RefreshView()
        {
            foreach (ListViewItem item in this.m_list.Items)
            {
                var task = (DatasetDownloadTask)item.Tag;
                item.SubItems[1].Text = task.GetStatusText();
                item.SubItems[2].Text = this.m_progress.TryGetValue(task, out var progress) ? progress : "";
            }
            this.m_readyLabel.Text = this.m_manager.AllCriticalAreReady
                ? "All critical datasets are ready."
                : "Waiting for the critical datasets...";
        }
    }
}
