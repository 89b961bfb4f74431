/*
 * Event data for installation progress reports. It carries the updater that raised the event, the
 * current InstallationStatus, an integer progress value and a message. All are set once in the
 * constructor and are read-only to handlers.
 */
using System;

namespace _2ndboot
{
    public class AppUpdaterProgressEventArgs : EventArgs
    {
        #region Constructor
        public AppUpdaterProgressEventArgs(AppUpdater appManager, InstallationStatus status,
            int progress, string message)
        {
            AppManager = appManager;
            Status = status;
            Progress = progress;
            Message = message;
        }
        #endregion

        #region Properties
        public AppUpdater AppManager { get; private set; }

        public InstallationStatus Status { get; private set; }

        public int Progress { get; private set; }

        public string Message { get; private set; }
        #endregion
    }
}
