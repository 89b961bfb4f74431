/*
 * Checks, through the Env test harness, when the updater asks its server, downloads and reports
 * errors. Each test starts a local update server and resets the work folder with Env.Reset,
 * usually calls Env.Approve, then runs Env.Update, passing an action that answers dialogs when one
 * is expected. Outcomes are read from UpdateErrorInfo and from server.Hits, the count of requests
 * the server received.
 */
using System;
using System.IO;
using Xunit;

namespace _2ndboot.Tests
{
    public class UpdateRulesTests
    {
        /// <summary>
        /// With a viewer installed, revisions 5 and 10 leave one hit and 11 leaves two, so the
        /// boundary lies between 10 and 11; the second hit goes with answering the licence dialog.
        /// </summary>
        [Theory]
        [InlineData(5, false)]
        [InlineData(10, false)]
        [InlineData(11, true)]
        public void OnlyAHigherServerRevisionReplacesAnInstalledViewer(int revision, bool downloads)
        {
            using (var server = Env.UpdateServer(revision))
            {
                Env.Reset(server, viewerInstalled: true);
                Env.Approve();
                // The cast gives the conditional operator a type, since neither a lambda nor a
                // bare null has one.
                var updater = Env.Update(downloads ? () => Env.Click("LicensingDialog", "btnYes") : (Action)null);
                Assert.False(updater.UpdateErrorInfo.HasError);
                Assert.Equal(downloads ? 2 : 1, server.Hits);
            }
        }

        [Fact]
        public void ARevisionBelowTheLocalOneWithoutAViewerIsAnError()
        {
            using (var server = Env.UpdateServer(0))
            {
                Env.Reset(server);
                Env.Approve();
                Assert.Equal("RMDWL_MSGID_E8003", Env.Update().UpdateErrorInfo.MessageKey);
            }
        }

        /// <summary>
        /// A check recorded 1 hour ago brings no request and one recorded 25 hours ago brings one,
        /// so the interval lies between them.
        /// </summary>
        [Theory]
        [InlineData(1, 0)]
        [InlineData(25, 1)]
        public void TheServerIsAskedOnlyOnceTheCheckIntervalHasPassed(int hoursAgo, int hits)
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server, viewerInstalled: true);
                Env.Approve();
                File.WriteAllText(Path.Combine(Env.WorkDir, ".lastcheck"),
                    "{\"last-checked\": \"" + DateTime.Now.AddHours(-hoursAgo).ToString("s") + "\"}");
                Assert.False(Env.Update().UpdateErrorInfo.HasError);
                Assert.Equal(hits, server.Hits);
            }
        }

        /// <summary>
        /// Inside the interval and without a viewer, E0002 is expected, and its text must name
        /// AppUpdater.AppDir.
        /// </summary>
        [Fact]
        public void WithinTheIntervalAMissingViewerIsReported()
        {
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                File.WriteAllText(Path.Combine(Env.WorkDir, ".lastcheck"), "{\"last-checked\": \"" + DateTime.Now.ToString("s") + "\"}");
                var updater = Env.Update();
                Assert.Equal("RMDWL_MSGID_E0002", updater.UpdateErrorInfo.MessageKey);
                Assert.Contains(AppUpdater.AppDir, Program.GetErrorMessage(updater.UpdateErrorInfo));
            }
        }
    }
}
