/*
 * Entry point of the launcher: it brings the viewer up to date through AppUpdater, runs it with
 * the same arguments and passes on its exit code. When RunOrSwapRun returns false, it starts the
 * copy under __newer instead and returns that process's code. Otherwise the background updater may
 * hand back a mutex; the progress window is shown only when it does, and the mutex is released in
 * finally. Exit codes are the viewer's code, 1 when no viewer exists after updating, and -1 on an
 * exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace _2ndboot
{
    static class Program
    {
        /// <summary>
        /// ビューワーを最新化してから、同じ引数で起動し、その終了コードを返します。
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            AppUpdater updater = new AppUpdater();
            Mutex mtx = null;
            try
            {
                // A false result means this process does none of the update or viewer work itself;
                // it only waits for the __newer copy.
                if (!updater.RunOrSwapRun())
                {
                    // 作業フォルダの方が新しいので、__newer にコピーしたものに処理を任せる
                    string exeDir = Path.GetDirectoryName(AppUpdater.ExeName);
                    string newer = Path.Combine(Path.Combine(exeDir, "__newer"), Path.GetFileName(AppUpdater.ExeName));
                    using (Process process = Process.Start(newer, AppUpdater.getCommandLineArgs()))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }

                updater.EnableFileIntegrityCheck = true;
                mtx = updater.LaunchUpdaterOnBackground();
                if (updater.ShouldWaitInstallation)
                {
                    // Without the mutex another updater does the work and fires no event here.
                    if (mtx != null)
                    {
                        Application.Run(new ProgressForm(args, updater));
                    }
                    updater.WaitForInstallationFinished();
                }
                // Reached both after waiting and when no wait was needed. A missing viewer means
                // whatever error the update recorded is shown, and the launcher returns 1.
                if (!updater.ViewerExeFile.Exists)
                {
                    ShowError(updater.UpdateErrorInfo);
                    return 1;
                }
                int exitCode = updater.ExecuteAndWaitViewerProgram();
                // The update may still be running when the viewer exits, so this waits for it
                // before reporting. ShowError stays silent when no message key was set.
                updater.WaitForInstallationFinished();
                ShowError(updater.UpdateErrorInfo);
                return exitCode;
            }
            catch (Exception e)
            {
                updater.SetErrorMessageForDialogMessageIsNull(mtx != null, e);
                ShowError(updater.UpdateErrorInfo);
                return -1;
            }
            finally
            {
                if (mtx != null)
                {
                    mtx.ReleaseMutex();
                    mtx.Close();
                }
            }
        }

        /// <summary>
        /// エラー情報の文言を、パラメーターを埋めて返します。キーが空なら null。
        /// </summary>
        internal static string GetErrorMessage(UpdateErrorInformation info)
        {
            // ShowError relies on this null to show nothing when no error was recorded.
            if (string.IsNullOrEmpty(info.MessageKey))
            {
                return null;
            }
            return string.Format(JsonLocalization.GetText(info.MessageKey), info.MessageParams);
        }

        static void ShowError(UpdateErrorInformation info)
        {
            string message = GetErrorMessage(info);
            if (message != null)
            {
                MessageBox.Show(message, JsonLocalization.GetText("confirm"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
