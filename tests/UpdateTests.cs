/*
 * Exercises the 2ndboot updater end to end against a local update server: running the built exe,
 * swapping it with copies of other file versions, downloading and installing the viewer, and
 * turning failures into localized messages. Most tests call Env.Reset and Env.Update, script
 * dialog answers with Env.Click inside the action passed to Update, and then check server.Hits,
 * files in Env.WorkDir and UpdateErrorInfo. The .lastcheck file decides whether the server is
 * asked: a fresh timestamp suppresses the check and deleting the file brings one. The progress
 * test drives ProgressForm directly while holding the mutex from LaunchUpdaterOnBackground.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace _2ndboot.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The JSON file holding the "last-checked" timestamp that the tests write, read or delete.
        /// </summary>
        static string LastCheck { get { return Path.Combine(Env.WorkDir, ".lastcheck"); } }

        [Fact]
        public void MainRunsTheViewerWithTheSameArgumentsAndReturnsItsExitCode()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server, viewerInstalled: true);
                // A timestamp of now keeps the run inside the check interval, which is why zero
                // server hits are asserted below.
                File.WriteAllText(LastCheck, "{\"last-checked\": \"" + DateTime.Now.ToString("s") + "\"}");
                // The quoted "two three" must reach the viewer as one argument; the expected
                // output "one | two three" shows the argument boundaries were kept.
                var info = new ProcessStartInfo(AppUpdater.ExeName, "one \"two three\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                using (var process = Process.Start(info))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    Assert.Equal(2, process.ExitCode);
                    Assert.Contains("one | two three", output);
                }
                Assert.Equal(0, server.Hits);
            }
        }

        /// <summary>A copy of 2ndboot.exe whose file version is major.0.0.0.</summary>
        static void CopyWithVersion(string destination, char major)
        {
            byte[] bytes = File.ReadAllBytes(AppUpdater.ExeName);
            byte[] from = System.Text.Encoding.Unicode.GetBytes("1.0.0.0"), to = System.Text.Encoding.Unicode.GetBytes(major + ".0.0.0");
            // The naive byte scan replaces every occurrence, not just the first.
            for (int i = 0; i + from.Length <= bytes.Length; i++)
            {
                int j = 0;
                while (j < from.Length && bytes[i + j] == from[j]) j++;
                if (j == from.Length) Array.Copy(to, 0, bytes, i, to.Length);
            }
            File.WriteAllBytes(destination, bytes);
        }

        [Fact]
        public void RunOrSwapRunHandsOverToANewerCopyAndReplacesAnOlderOne()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                string copied = Path.Combine(Env.WorkDir, "2ndboot.exe");
                string newer = Path.Combine(Path.GetDirectoryName(AppUpdater.ExeName), "__newer");

                // The first call returns true after placing the exe, 2ndboot.json and
                // 2ndboot.exe.config in the work folder.
                Assert.True(new AppUpdater().RunOrSwapRun());
                Assert.True(File.Exists(copied) && File.Exists(Path.Combine(Env.WorkDir, "2ndboot.json")) && File.Exists(Path.Combine(Env.WorkDir, "2ndboot.exe.config")));

                CopyWithVersion(copied, '0');
                Assert.True(new AppUpdater().RunOrSwapRun());
                Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo(copied).FileVersion);

                CopyWithVersion(copied, '9');
                try
                {
                    Assert.False(new AppUpdater().RunOrSwapRun());
                    Assert.Equal("9.0.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(newer, "2ndboot.exe")).FileVersion);
                    Assert.True(File.Exists(Path.Combine(newer, "version.json")));
                }
                finally
                {
                    // __newer sits next to the test exe and not in the work folder, so it is
                    // deleted here to keep it out of later tests.
                    Directory.Delete(newer, true);
                }
            }
        }

        [Fact]
        public void UpdateDownloadsAndInstallsTheViewerAndRecordsTheCheck()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                // Without an earlier Env.Approve both dialogs appear: the confirmation first, then
                // the licence.
                var updater = Env.Update(() =>
                {
                    Env.Click("ConfirmDialog", "btnYes");
                    Env.Click("LicensingDialog", "btnYes");
                });
                Assert.False(updater.UpdateErrorInfo.HasError);
                Assert.True(updater.ViewerExeFile.Exists);
                Assert.Contains("last-checked", File.ReadAllText(LastCheck));
                Assert.Equal(InstallationStatus.Finished, updater.Status);
            }
        }

        [Fact]
        public void TheSetupWaitsUntilNoViewerRuns()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                Env.Approve();
                string viewer = Path.Combine(Env.CurrentDir, "DocViewer.exe");
                // A running viewer holds a shared lock on .viewer, as ExecuteAndWaitViewerProgram does.
                using (var running = FileLock.Lock(File.Open(Path.Combine(Env.WorkDir, ".viewer"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite), false, 0, 1, false))
                {
                    // After the licence is accepted, the viewer must still be missing two seconds
                    // later while the lock is held; releasing it lets the setup finish.
                    Env.Update(() =>
                    {
                        Env.Click("LicensingDialog", "btnYes");
                        Thread.Sleep(2000);
                        Assert.False(File.Exists(viewer));
                        running.Unlock();
                    });
                }
                Assert.True(File.Exists(viewer));
            }
        }

        [Fact]
        public void AStalledDownloadIsCancelledAndReported()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                Env.Approve();
                // Requests for /setup.exe stall, so the download can only end through the
                // updater's own cancellation.
                server.Stalled = "/setup.exe";
                var updater = Env.Update(() => Env.Click("LicensingDialog", "btnYes"));
                Assert.Equal(JsonLocalization.GetText("DownloadError"), updater.UpdateErrorInfo.MessageParams[0]);
                // A download left running would go on once the server does.
                string message = updater.Message;
                // Releasing the stall and waiting a second must leave Message unchanged.
                server.Stalled = null;
                Thread.Sleep(1000);
                Assert.Equal(message, updater.Message);
            }
        }

        [Fact]
        public void RememberedApprovalIsNotAskedAgain()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server, viewerInstalled: true);
                // Ticking remember writes {"approved": 1} to .updater.
                Env.Update(() => Env.Click("ConfirmDialog", "btnYes", tickRemember: true));
                Assert.Contains("{\"approved\": 1}", File.ReadAllText(Path.Combine(Env.WorkDir, ".updater")));

                // Deleting .lastcheck forces a fresh check, and this Update gets no dialog action,
                // so it passes only if approval is not asked again.
                File.Delete(LastCheck);
                int hits = server.Hits;
                var updater = Env.Update();
                Assert.False(updater.UpdateErrorInfo.HasError);
                Assert.True(server.Hits > hits);
            }
        }

        [Fact]
        public void NoOnTheConfirmationContactsNoServer()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                var updater = Env.Update(() => Env.Click("ConfirmDialog", "btnNo"));
                Assert.True(updater.UpdateErrorInfo.HasError);
                // The error is set but GetErrorMessage returns null, so declining is expected to
                // show the user nothing.
                Assert.Null(Program.GetErrorMessage(updater.UpdateErrorInfo));
                Assert.Equal(0, server.Hits);
            }
        }

        [Fact]
        public void NoOnTheLicenceDownloadsNothing()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                Env.Approve();
                var updater = Env.Update(() => Env.Click("LicensingDialog", "btnNo"));
                Assert.True(updater.UpdateErrorInfo.HasError);
                Assert.Equal("", updater.UpdateErrorInfo.MessageKey);
                // The one hit is the request made before the licence dialog; declining leaves no
                // viewer and an empty TEMP\DRM1stboot folder.
                Assert.Equal(1, server.Hits);
                Assert.False(updater.ViewerExeFile.Exists);
                Assert.Empty(Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "DRM1stboot")));
            }
        }

        [Fact]
        public void ProgressWindowFollowsTheUpdateHidesAndClosesWhenFinished()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                Env.Approve();
                var updater = new AppUpdater();
                Assert.True(updater.ShouldWaitInstallation);
                var form = new ProgressForm(new string[0], updater);
                var bar = (ProgressBar)form.Controls.Find("progressBar", true)[0];
                bool hidden = false, installingShown = false;
                // Subscribed after the window, so the window has taken each step when this runs;
                // Hide is clicked while the setup is about to run.
                updater.UpdateProgress += (s, e) =>
                {
                    if (e.Status == InstallationStatus.InstallingSetupFile)
                    {
                        // UpdateProgress is raised off the UI thread, so the form's controls are
                        // read and clicked through Invoke.
                        form.Invoke((MethodInvoker)(() =>
                        {
                            installingShown = form.Controls.Find("lblMessage", true)[0].Text == JsonLocalization.GetText("installing");
                            ((Button)form.Controls.Find("btnHide", true)[0]).PerformClick();
                            hidden = !form.Visible;
                        }));
                    }
                };
                // Env.WaitForm makes the licence click wait until the progress window exists.
                var driver = new Thread(() =>
                {
                    Env.WaitForm("ProgressForm");
                    Env.Click("LicensingDialog", "btnYes");
                });
                // The mutex is released in finally on this thread, which blocks in Application.Run
                // until the form closes.
                Mutex mtx = updater.LaunchUpdaterOnBackground();
                try
                {
                    driver.Start();
                    Application.Run(form);
                    updater.WaitForInstallationFinished();
                }
                finally
                {
                    mtx.ReleaseMutex();
                    mtx.Close();
                }
                driver.Join();
                Assert.True(installingShown);
                Assert.True(hidden);
                // By the end the bar is expected at 90 or more and the form disposed.
                Assert.True(bar.Value >= 90);
                Assert.True(form.IsDisposed);
                Assert.True(updater.ViewerExeFile.Exists);
            }
        }

        [Fact]
        public void ErrorsReachTheUserAsLocalizedMessagesWithTheirDetail()
        {
            using (var server = Env.UpdateServer())
            {
                // A version.json holding only a revision yields E0003, whose text is the localized
                // string unchanged.
                Env.Reset(server, versionJson: "{\"revision\": 10}");
                var updater = Env.Update();
                Assert.Equal("RMDWL_MSGID_E0003", updater.UpdateErrorInfo.MessageKey);
                Assert.Equal(JsonLocalization.GetText("RMDWL_MSGID_E0003"), Program.GetErrorMessage(updater.UpdateErrorInfo));
            }
            string down;
            // The server is disposed at once, so update-url points at an address that no longer
            // serves, and the request is expected to fail with E8001.
            using (var server = new Server())
            {
                down = server.Url;
            }
            Env.Reset(null, versionJson: "{\"update-url\": \"" + down + "latest.json\", \"revision\": 10}");
            Env.Approve();
            var failed = Env.Update();
            Assert.Equal("RMDWL_MSGID_E8001", failed.UpdateErrorInfo.MessageKey);
            string text = Program.GetErrorMessage(failed.UpdateErrorInfo);
            // The template with {0} removed must open the message and the first parameter must
            // close it, so the detail is substituted at the end.
            Assert.StartsWith(JsonLocalization.GetText("RMDWL_MSGID_E8001").Replace("{0}", ""), text);
            Assert.EndsWith((string)failed.UpdateErrorInfo.MessageParams[0], text);

            // An updater that already holds E8001 keeps it when passed true, while a fresh one
            // passed false gets E9003 whose text contains the exception message.
            failed.SetErrorMessageForDialogMessageIsNull(true, new InvalidOperationException("boom"));
            Assert.Equal("RMDWL_MSGID_E8001", failed.UpdateErrorInfo.MessageKey);
            var fresh = new AppUpdater();
            fresh.SetErrorMessageForDialogMessageIsNull(false, new InvalidOperationException("boom"));
            Assert.Equal("RMDWL_MSGID_E9003", fresh.UpdateErrorInfo.MessageKey);
            Assert.Contains("boom", Program.GetErrorMessage(fresh.UpdateErrorInfo));
        }
    }
}
