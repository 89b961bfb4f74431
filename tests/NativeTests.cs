/*
 * Tests the two native-facing helpers against real files: FileExtractor on cabinets built by the
 * gcab tool, and WinTrust on an executable signed with a throwaway certificate from openssl and
 * osslsigncode. Each test works in new temporary folders, and Run fails the test with the tool's
 * error output when a tool exits non-zero. The cabinet tests check contents, count and timestamps
 * after extraction. They also check that a truncated, non-cabinet or missing file fails and leaves
 * the target folder empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using SytaZo.VellaRa.Rm.Common.Security.WinTrust;
using Xunit;

namespace _2ndboot.Tests
{
    public class NativeTests
    {
        static readonly DateTime Stamp = new DateTime(2024, 3, 15, 10, 20, 30);

        static string NewFolder()
        {
            // The name is a new GUID in "N" form, 32 hex digits, so tests don't share folders.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Run(string file, string arguments, string dir)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // Standard error is read to the end before WaitForExit, so a tool that writes a
                // lot cannot stall on a full pipe.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + ": " + error);
            }
        }

        /// <summary>
        /// A cabinet made by gcab of three files, all dated Stamp. gcab stores the UTC time where a
        /// cabinet holds local time, so the files get Stamp as UTC.
        /// </summary>
        static string MakeCabinet(bool compress)
        {
            string dir = NewFolder();
            for (int i = 0; i < 3; i++)
            {
                string file = Path.Combine(dir, "file" + i + ".txt");
                // Sizes are 20000, 40000 and 60000 characters of 'a', 'b' and 'c', so the 120000
                // bytes in total span several 32 KB cabinet data blocks.
                File.WriteAllText(file, new string((char)('a' + i), 20000 * (i + 1)));
                File.SetLastWriteTimeUtc(file, Stamp);
            }
            Run("gcab", (compress ? "-z " : "") + "-c files.cab file0.txt file1.txt file2.txt", dir);
            return Path.Combine(dir, "files.cab");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExtractFilesWritesEveryFileWithItsDate(bool compress)
        {
            string cab = MakeCabinet(compress), dest = NewFolder();
            Assert.True(FileExtractor.ExtractFiles(cab, dest));
            Assert.Equal(3, Directory.GetFiles(dest).Length);
            for (int i = 0; i < 3; i++)
            {
                string file = Path.Combine(dest, "file" + i + ".txt");
                Assert.Equal(File.ReadAllText(Path.Combine(Path.GetDirectoryName(cab), "file" + i + ".txt")), File.ReadAllText(file));
                // GetLastWriteTime reads local time, so equality with Stamp means the extractor
                // applied the cabinet's stored time as local time.
                Assert.Equal(Stamp, File.GetLastWriteTime(file));
            }
        }

        [Fact]
        public void ABadCabinetLeavesNothingBehind()
        {
            string cab = MakeCabinet(true), dest = NewFolder();
            byte[] bytes = File.ReadAllBytes(cab);
            // Keeping only the first half of the bytes leaves a cabinet whose data runs out. For
            // the folder to stay empty, any file already begun must not remain.
            Array.Resize(ref bytes, bytes.Length / 2);
            File.WriteAllBytes(cab, bytes);
            Assert.False(FileExtractor.ExtractFiles(cab, dest));
            Assert.Empty(Directory.GetFiles(dest));

            File.WriteAllText(cab, "not a cabinet");
            Assert.False(FileExtractor.ExtractFiles(cab, dest));
            Assert.False(FileExtractor.ExtractFiles(cab + ".missing", dest));
            Assert.Empty(Directory.GetFiles(dest));
        }

        [Fact]
        public void OnlyASignedExecutablePassesTheSignatureCheck()
        {
            string dir = NewFolder(), unsigned = Path.Combine(dir, "setup.exe");
            File.Copy(Env.ViewerStub, unsigned);
            // Makes a self-signed RSA certificate valid for one day; the test expects a file
            // signed with it to pass and the unsigned original to fail.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=test -days 1", dir);
            Run("osslsigncode", "sign -certs cert.pem -key key.pem -in setup.exe -out signed.exe", dir);

            Assert.True(WinTrust.VerifyEmbeddedSignature(Path.Combine(dir, "signed.exe")));
            Assert.False(WinTrust.VerifyEmbeddedSignature(unsigned));
        }

        [Fact]
        public void AFileThatIsNoExecutableFailsTheSignatureCheck()
        {
            string file = Path.Combine(NewFolder(), "setup.exe");
            File.WriteAllText(file, "MZ but nothing more");
            Assert.False(WinTrust.VerifyEmbeddedSignature(file));
            Assert.False(WinTrust.VerifyEmbeddedSignature(file + ".missing"));
        }
    }
}
