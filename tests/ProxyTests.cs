/*
 * Tests WebProxyHandler and CredentialManager against the Server helper answering 407. The cases
 * are: a stored credential is applied on a proxy refusal, and a download refused once is retried
 * through the full update. A credential typed at the prompt is saved only when the user answers
 * yes, and a stored password is kept protected yet read back intact. Each test starts with its own
 * credential store, and the prompt's input is fed by swapping the process's standard input.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using SytaZo.VellaRa.RmFileCreator.Common.Credential;
using Xunit;

namespace _2ndboot.Tests
{
    public class ProxyTests
    {
        /// <summary>
        /// libc calls used to point file descriptor 0, standard input, at a file and then back.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>A credential store of its own for each test (the Advapi32 stand-in's folder).</summary>
        static void FreshStore()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        }

        static string Target(string url)
        {
            // Calls the handler's private static createTargetName, so the tests store and read
            // credentials under the same name the handler looks up.
            return (string)typeof(WebProxyHandler).GetMethod("createTargetName", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { url });
        }

        static WebException Request(WebClient wc, Server server)
        {
            // The request must fail with a WebException, which the tests then hand to
            // HandleWebException.
            return Assert.Throws<WebException>(() => wc.DownloadString(server.Url + "latest.json"));
        }

        /// <summary>Types the text at the credential prompt (its standard input).</summary>
        static void WithInput(string text, Action action)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            using (var input = File.OpenRead(file))
            {
                // dup keeps a second descriptor for the current input so that dup2 can put it back
                // in finally; close then releases that copy.
                int saved = dup(0);
                dup2((int)input.SafeFileHandle.DangerousGetHandle(), 0);
                try
                {
                    action();
                }
                finally
                {
                    dup2(saved, 0);
                    close(saved);
                }
            }
        }

        [Fact]
        public void On407TheStoredCredentialIsAppliedAndWithoutOneOrInputNone()
        {
            FreshStore();
            using (var server = new Server().Add("*", "", 407))
            {
                var wc = new WebClient();
                var handler = new WebProxyHandler(wc);
                // With nothing stored and no input typed, the handler reports the refusal as not
                // handled.
                Assert.False(handler.HandleWebException(Request(wc, server), false));

                CredentialManager.WriteCredential(Target(server.Url), new NetworkCredential("alice", "s3cret"), "Proxy Credential");
                Assert.True(handler.HandleWebException(Request(wc, server), false));
                var applied = (NetworkCredential)wc.Proxy.Credentials;
                Assert.Equal("alice", applied.UserName);
                Assert.Equal("s3cret", applied.Password);
            }
        }

        [Fact]
        public void ADownloadRefusedByTheProxyIsRetriedWithTheStoredCredential()
        {
            FreshStore();
            using (var server = Env.UpdateServer())
            {
                Env.Reset(server);
                Env.Approve();
                CredentialManager.WriteCredential(Target(server.Url), new NetworkCredential("alice", "s3cret"), "Proxy Credential");
                // Only the first setup.exe request gets 407; the retry falls through to the 200
                // entry in Files.
                server.Once["/setup.exe"] = 407;
                var updater = Env.Update(() => Env.Click("LicensingDialog", "btnYes"));
                Assert.False(updater.UpdateErrorInfo.HasError);
                Assert.True(updater.ViewerExeFile.Exists);
                // Four requests reach the server, the refused setup.exe download and its retry
                // among them.
                Assert.Equal(4, server.Hits);
                // The download folder under TEMP must be left empty afterwards.
                Assert.Empty(Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "DRM1stboot")));
            }
        }

        [Theory]
        [InlineData("y", true)]
        [InlineData("n", false)]
        public void APromptedCredentialIsStoredOnlyWhenTheUserAsksToSaveIt(string answer, bool stored)
        {
            FreshStore();
            using (var server = new Server().Add("*", "", 407))
            {
                var wc = new WebClient();
                var handler = new WebProxyHandler(wc);
                bool applied = false;
                // The input lines are the user name, the password and the save answer; the space
                // inside the password must survive.
                WithInput("bob\npa ss\n" + answer + "\n", () => applied = handler.HandleWebException(Request(wc, server), false));
                Assert.True(applied);
                Assert.Equal("pa ss", ((NetworkCredential)wc.Proxy.Credentials).Password);

                // SaveLastCredential writes to the store only when the answer was y, so read is
                // null otherwise.
                handler.SaveLastCredential();
                NetworkCredential read = CredentialManager.ReadCredential(Target(server.Url));
                Assert.Equal(stored, read != null);
                if (stored)
                {
                    Assert.Equal("bob", read.UserName);
                    Assert.Equal("pa ss", read.Password);
                }
            }
        }

        [Fact]
        public void ACredentialIsStoredProtectedAndReadBackWhole()
        {
            FreshStore();
            string target = "proxy-test-" + Guid.NewGuid();
            Assert.Null(CredentialManager.ReadCredential(target));

            CredentialManager.WriteCredential(target, new NetworkCredential("carol", "pässwörd 1"), "Proxy Credential");
            CredentialInfo raw = CredentialManager.GetCredentialInfo(new CredentialKey(target));
            Assert.Equal("carol", raw.UserName);
            // The raw stored password must not show the plain text, only its protected form.
            Assert.DoesNotContain("pässwörd", raw.Password);

            NetworkCredential read = CredentialManager.ReadCredential(target);
            Assert.Equal("carol", read.UserName);
            Assert.Equal("pässwörd 1", read.Password);
        }
    }
}
