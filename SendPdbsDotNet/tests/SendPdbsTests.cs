/*
 * Launches sendPdbs.exe as a child process with command-line switches and checks its exit code,
 * its console output and the zip files the server writes under DORTERO_HOME/data/testdb. Each test
 * instance has its own temp working folder, deleted in Dispose, and a random app name, so runs
 * never see each other's stored symbols. Success exits with 0; argument and server failures exit
 * with 255.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace SendPdbsDotNet.Tests
{
    /// <summary>
    /// Runs sendPdbs.exe as a user does, against the DorteRo stand-in that stubs/DorteRo/start.sh
    /// started with the account below and the database testdb.
    /// </summary>
    public class SendPdbsTests : IDisposable
    {
        const string User = "tester@example.com";
        const string Password = "secret@1";
        const string Db = "testdb";

        /// <summary>
        /// Each upload lands here in a folder named app-version; /tmp/dortero is used when
        /// DORTERO_HOME is unset.
        /// </summary>
        static readonly string Stored = Path.Combine(Environment.GetEnvironmentVariable("DORTERO_HOME") ?? "/tmp/dortero", "data", Db);

        readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sendPdbs-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// "App" plus eight hex digits of a fresh GUID, unique per test instance.
        /// </summary>
        readonly string app = "App" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose() => Directory.Delete(work, true);

        static (int code, string output) Run(string workDir, params string[] args)
        {
            // Under Mono the exe is handed to the mono launcher, and otherwise it is started
            // directly. Quoting each argument keeps a value such as "*.pdb;*.dll" together as one
            // argument.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sendPdbs.exe");
            string line = string.Join(" ", args.Select(a => "\"" + a + "\""));
            bool mono = Type.GetType("Mono.Runtime") != null;
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + line : line)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Reading to the end before WaitForExit keeps a full stdout pipe from blocking the
                // child and hanging the test.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Prepends the four login switches to the rest of a command line.
        /// </summary>
        string[] Login(params string[] rest) => new[] { "/u", User, "/p", Password, "/b", Db, "/a", app }.Concat(rest).ToArray();

        void MakeFiles()
        {
            File.WriteAllText(Path.Combine(work, "MyApp.pdb"), "pdb");
            File.WriteAllText(Path.Combine(work, "MyApp.dll"), "dll");
            // Lib.pdb sits in a subfolder, so only the run with /s picks it up.
            Directory.CreateDirectory(Path.Combine(work, "sub"));
            File.WriteAllText(Path.Combine(work, "sub", "Lib.pdb"), "lib");
        }

        string[] StoredEntries(string version)
        {
            // Single() also asserts that the upload left exactly one file in the version folder.
            string zip = Directory.GetFiles(Path.Combine(Stored, app + "-" + version)).Single();
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Sorted, so the comparison doesn't depend on zip order; the expected names show
                // that Lib.pdb is stored without its sub folder.
                return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public void NoArgumentShowsUsage()
        {
            var (code, output) = Run(work);
            Assert.Equal(0, code);
            Assert.Contains("USAGE: sendPdbs.exe", output);
        }

        /// <summary>
        /// Each case leaves out one required switch or adds a conflict, as /l with /v and /r, or a
        /// negative /c.
        /// </summary>
        [Theory]
        [InlineData("/u (user) argument must be specified", "/p", "x", "/b", "d", "/a", "a", "/v", "1", "/f", "*")]
        [InlineData("/p (password) argument must be specified", "/u", "x", "/b", "d", "/a", "a", "/v", "1", "/f", "*")]
        [InlineData("/b (database) argument must be specified", "/u", "x", "/p", "y", "/a", "a", "/v", "1", "/f", "*")]
        [InlineData("/a (appname) argument must be specified", "/u", "x", "/p", "y", "/b", "d", "/v", "1", "/f", "*")]
        [InlineData("Either the /f (filespec) or /r", "/u", "x", "/p", "y", "/b", "d", "/a", "a", "/v", "1")]
        [InlineData("Either the /v (version) or /l", "/u", "x", "/p", "y", "/b", "d", "/a", "a", "/r")]
        [InlineData("are mutually exclusive", "/u", "x", "/p", "y", "/b", "d", "/a", "a", "/v", "1", "/l", "a.dll", "/r")]
        [InlineData("Error parsing RETRIES (-1)", "/c", "-1", "/u", "x", "/p", "y", "/b", "d", "/a", "a", "/v", "1", "/r")]
        public void ArgumentErrorsExitWith255(string message, params string[] args)
        {
            var (code, output) = Run(work, args);
            Assert.Equal(255, code);
            Assert.Contains(message, output);
        }

        [Theory]
        [InlineData(false, new[] { "MyApp.dll", "MyApp.pdb" })]
        [InlineData(true, new[] { "Lib.pdb", "MyApp.dll", "MyApp.pdb" })]
        public void UploadStoresZipOfMatchingFiles(bool recurse, string[] expected)
        {
            MakeFiles();
            var args = Login("/v", "2.1", "/d", work, "/f", "*.pdb;*.dll", "/c", "1");
            var (code, output) = Run(work, recurse ? args.Concat(new[] { "/s" }).ToArray() : args);
            Assert.True(code == 0, output);
            Assert.Contains("Response = OK", output);
            Assert.Equal(expected, StoredEntries("2.1"));
            Assert.Empty(Directory.GetFiles(work, "*.zip"));
        }

        [Fact]
        public void LibraryGivesTheVersion()
        {
            MakeFiles();
            // A copy of the test's own sendPdbs.exe gives /l a real file version to read, expected
            // to be 1.0.0.0.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sendPdbs.exe"), Path.Combine(work, "MyApp.exe"));
            var (code, output) = Run(work, Login("/l", "MyApp.exe", "/d", work, "/f", "*.pdb", "/c", "1"));
            Assert.True(code == 0, output);
            Assert.Contains("Uploading symbols for " + app + "-1.0.0.0", output);
            Assert.Equal(new[] { "MyApp.pdb" }, StoredEntries("1.0.0.0"));
        }

        [Fact]
        public void RemoveDeletesStoredSymbolsOnce()
        {
            MakeFiles();
            Assert.Equal(0, Run(work, Login("/v", "3.0", "/d", work, "/f", "*.pdb", "/c", "1")).code);

            // Removal deletes the whole app-3.0 folder; a second removal finds nothing and exits
            // with 255.
            var (code, output) = Run(work, Login("/v", "3.0", "/r"));
            Assert.Equal(0, code);
            Assert.Contains("Symbols removed", output);
            Assert.False(Directory.Exists(Path.Combine(Stored, app + "-3.0")));

            (code, output) = Run(work, Login("/v", "3.0", "/r"));
            Assert.Equal(255, code);
            Assert.Contains("Error removing symbols", output);
        }

        /// <summary>
        /// The first two cases use app Bad with version 1, so a missing Bad-1 folder shows nothing
        /// was stored.
        /// </summary>
        [Theory]
        [InlineData("Please check credentials", "/u", User, "/p", "wrong", "/b", Db, "/a", "Bad", "/v", "1", "/f", "*.pdb", "/c", "1")]
        [InlineData("no file(s) found corresponding to filespec (*.none)", "/u", User, "/p", Password, "/b", Db, "/a", "Bad", "/v", "1", "/f", "*.pdb;*.none")]
        [InlineData("unable to obtain version info for LIBRARY", "/u", User, "/p", Password, "/b", Db, "/a", "Bad", "/l", "Missing.dll", "/f", "*.pdb")]
        public void FailuresExitWith255AndLeaveNoZip(string message, params string[] args)
        {
            MakeFiles();
            var (code, output) = Run(work, args.Concat(new[] { "/d", work }).ToArray());
            Assert.Equal(255, code);
            Assert.Contains(message, output);
            Assert.Empty(Directory.GetFiles(work, "*.zip"));
            Assert.False(Directory.Exists(Path.Combine(Stored, "Bad-1")));
        }
    }
}
