/*
 * Shows a small topmost window in the lower right corner that mirrors an AppUpdater's progress
 * messages and closes itself when the updater finishes. Handlers are attached in the constructor
 * and detached in OnClosing; they marshal onto the UI thread and do nothing until the window
 * handle exists.
 */
using System;
using System.Windows.Forms;

namespace _2ndboot
{
    public partial class ProgressForm : Form
    {
        private AppUpdater updater;

        public ProgressForm(string[] args, AppUpdater updater)
        {
            InitializeComponent();

            this.updater = updater;
            updater.UpdateProgress += new EventHandler<AppUpdaterProgressEventArgs>(updater_UpdateProgress);
            updater.Finished += new EventHandler(updater_Finished);
            btnHide.Text = JsonLocalization.GetText("btn-hide");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Covers a Finished event raised before the handle existed, which updater_Finished
            // ignores; BeginInvoke defers Close until loading has completed.
            if (updater.IsFinished)
            {
                this.BeginInvoke((MethodInvoker)(() => Close()));
            }
        }

        protected override void OnShown(EventArgs e)
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            // 4 pixels from the working area's right and bottom edges: with a 1920x1040 area and a
            // width of 490, Left is 1426.
            this.Left = area.Right - this.Width - 4;
            this.Top = area.Bottom - this.Height - 4;
            base.OnShown(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            updater.UpdateProgress -= updater_UpdateProgress;
            updater.Finished -= updater_Finished;
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void updater_Finished(object sender, EventArgs e)
        {
            if (!IsHandleCreated)
            {
                return;
            }
            this.BeginInvoke((MethodInvoker)(() => Close()));
        }

        private void updater_UpdateProgress(object sender, AppUpdaterProgressEventArgs e)
        {
            if (!IsHandleCreated)
            {
                return;
            }
            // Invoke blocks the raising thread until the label and bar are updated; a Progress of
            // 0 or less leaves the bar as it is.
            this.Invoke((MethodInvoker)(() =>
            {
                lblMessage.Text = e.Message;
                if (e.Progress > 0)
                {
                    progressBar.Value = e.Progress;
                }
            }));
        }

        private void btnHide_Click(object sender, EventArgs e)
        {
            // Only hides the window; it still closes when the updater finishes.
            this.Visible = false;
        }
    }
}
