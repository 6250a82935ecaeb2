/*
 * End-to-end tests for RunDiagnostics, each on its own temporary root, since xUnit builds a new
 * instance per test. A test lays out input files, calls Run with a flag-setting delegate, then
 * checks the archive through ReadArchive and the callback sequence through AssertInOrder. The
 * constructor points the per-user data folder into the root, and Dispose clears that variable and
 * deletes the root plus files written to the shared temp folder. Run blocks until
 * finishDiagnostics fires, so every assertion sees a finished run.
 */
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;
using Zenvivio.Diagnostics.Properties;

// The runs share environment variables, the temp folder and the FTP port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvivio.Diagnostics.Tests
{
    public class RunDiagnosticsTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "zenvivio-test-" + Guid.NewGuid());

        private readonly string userFolder;

        private readonly string diagnosticsFolder;

        /// <summary>
        /// Callback names with any bool argument appended, such as "isSendingFiles True", in the
        /// order they fired.
        /// </summary>
        private readonly List<string> events = new List<string>();

        private readonly List<Exception> warnings = new List<Exception>();

        private readonly List<string> tempFiles = new List<string>();

        public RunDiagnosticsTests()
        {
            // Mono reads XDG_CONFIG_HOME for the user's application-data folder on every call.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            // The same path Utils.UserFilePath resolves to once the variable above is set, so
            // files written here are what the run collects as user configuration, history and
            // logs.
            userFolder = Path.Combine(root, "config", "ZENVIVIO");
            diagnosticsFolder = Path.Combine(root, "diagnostics");
            Directory.CreateDirectory(userFolder);
        }

        public void Dispose()
        {
            // Clears the variable so nothing after this test resolves the user folder into a root
            // that is about to be deleted.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            tempFiles.ForEach(File.Delete);
            Directory.Delete(root, true);
        }

        [Fact]
        public void DiagnosticFileNamesTheArchitecture()
        {
            var parameters = Run(p => p.createDiagnosticFile = true);

            var archive = ReadArchive(parameters.zipFilePath);
            Assert.Equal(new[] { "Diagnostics.txt" }, archive.Keys);
            // The file's whole text is one line naming the architecture the test process runs as,
            // the value Utils.ServiceProcessTypeString also returns.
            Assert.Equal("ZENVIVIO Architecture: " + RuntimeInformation.ProcessArchitecture, archive["Diagnostics.txt"]);
            AssertInOrder("isCreatingDiagnosticFile True", "isCreatingDiagnosticFile False");
        }

        [Fact]
        public void ConfigurationFilesMatchingTheMaskAreCollected()
        {
            Write(Path.Combine(userFolder, "settings.aac"), "settings");
            Write(Path.Combine(userFolder, "notes.txt"), "notes");
            Write(Path.Combine(userFolder, "History", "old.aac"), "history");

            var parameters = Run(p => p.includeConfigurationFiles = true);

            var archive = ReadArchive(parameters.zipFilePath);
            // Only the top-level .aac file is expected: notes.txt fails the mask, and
            // History/old.aac is skipped because the history flag is off.
            Assert.Equal(new[] { "settings.aac" }, archive.Keys);
            Assert.Equal("settings", archive["settings.aac"]);
            Assert.Contains("doneCopyingConfigurationFiles", events);
        }

        [Fact]
        public void HistoryFilesComeFromImmediateSubfoldersOnly()
        {
            Write(Path.Combine(userFolder, "settings.aac"), "settings");
            Write(Path.Combine(userFolder, "History1", "settings.aac"), "first");
            Write(Path.Combine(userFolder, "History1", "notes.txt"), "notes");
            Write(Path.Combine(userFolder, "History1", "Deeper", "deeper.aac"), "deeper");
            Write(Path.Combine(userFolder, "History2", "settings.aac"), "second");

            var parameters = Run(p =>
            {
                p.includeConfigurationFiles = true;
                p.includeHistoryFiles = true;
            });

            var archive = ReadArchive(parameters.zipFilePath);
            // Entry names use forward slashes and keep the source subfolder under History.
            // Deeper/deeper.aac and notes.txt are left out, showing one level of subfolders and
            // the same mask as the configuration files.
            Assert.Equal(new[] { "History/History1/settings.aac", "History/History2/settings.aac", "settings.aac" }, archive.Keys.OrderBy(name => name));
            Assert.Equal(new[] { "first", "second", "settings" }, archive.Keys.OrderBy(name => name).Select(name => archive[name]));
            // After compression the diagnostics folder holds only the archive, so the copies and
            // the History folder made during the run must have been removed.
            Assert.Equal(new[] { parameters.zipFilePath }, Directory.GetFileSystemEntries(diagnosticsFolder));
            Assert.Empty(warnings);
            Assert.Contains("doneCopyingHistoryFiles", events);
        }

        [Fact]
        public void HistoryWithoutAUserFolderStillFinishesTheRun()
        {
            Directory.Delete(userFolder);

            var parameters = Run(p => p.includeHistoryFiles = true);

            Assert.Empty(ReadArchive(parameters.zipFilePath));
            // The run still completes with an empty archive, but the history step never reports
            // done when its source folder is missing.
            Assert.DoesNotContain("doneCopyingHistoryFiles", events);
        }

        [Fact]
        public void LogFilesComeFromTheUserLogsAndTheInstallLog()
        {
            Write(Path.Combine(userFolder, "Logs", "app.log"), "app log");
            Write(Path.Combine(userFolder, "Logs", "readme.txt"), "readme");
            // Written to the system temp folder, outside root, and registered for deletion in
            // Dispose.
            WriteTempFile("Install.log", "install log");

            var parameters = Run(p => p.includeLogFiles = true);

            var archive = ReadArchive(parameters.zipFilePath);
            // Ordinal order puts "Install.log" first because 'I' (0x49) sorts before 'a' (0x61); a
            // culture-aware sort would put app.log first and fail the comparison. readme.txt is
            // excluded by the log mask.
            Assert.Equal(new[] { "Install.log", "app.log" }, archive.Keys.OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal("app log", archive["app.log"]);
            Assert.Equal("install log", archive["Install.log"]);
            AssertInOrder("isGatheringLogFiles True", "isGatheringLogFiles False");
        }

        [Fact]
        public void CrashDumpsOnlyReportDone()
        {
            var parameters = Run(p => p.includeCrashDumps = true);

            Assert.Empty(ReadArchive(parameters.zipFilePath));
            Assert.Contains("doneCopyingCrashDumps", events);
        }

        [Fact]
        public void StandardSkuCopiesNoPatchManagementFiles()
        {
            // A patch-management install log that must stay out of the archive even though log
            // files are included and a patch-management folder is given.
            WriteTempFile("PM_Install_zenvivio-test.log", "patch install log");

            var parameters = Run(p =>
            {
                p.includeLogFiles = true;
                p.PatchManagementFolder = Path.Combine(diagnosticsFolder, "PatchManagement");
            });

            Assert.DoesNotContain("PM_Install_zenvivio-test.log", ReadArchive(parameters.zipFilePath).Keys);
            Assert.Contains("doneCopyingPatchManagementConfigurationFiles", events);
            Assert.Contains("doneCopyingPatchManagementHistoryFiles", events);
        }

        [Fact]
        public void SysInfoBacksUpTheEventLogsAndRunsMsInfo()
        {
            // Mono keeps HKEY_LOCAL_MACHINE under MONO_REGISTRY_PATH; the key is written as the installer would.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            // Points the msinfo path at a stub program four folders above the test binaries, so
            // SystemInfo.nfo comes from that stub.
            var msInfo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/msinfo32"));
            using (var key = Registry.LocalMachine.CreateSubKey(Resources.MsInfoRegistryKey))
                key.SetValue(Resources.MsInfoPathQuery, msInfo);
            var eventLogs = Path.Combine(root, "eventlogs");
            // The run backs up event logs from the folder this variable names; the two .evt files
            // below are its input.
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", eventLogs);
            Write(Path.Combine(eventLogs, "Application.evt"), "application events");
            Write(Path.Combine(eventLogs, "System.evt"), "system events");

            try
            {
                var parameters = Run(p => p.createSysInfoFiles = true);

                var archive = ReadArchive(parameters.zipFilePath);
                // The expected entry name is lowercase even though the source file is
                // Application.evt, while System.evt keeps its case.
                Assert.Equal("application events", archive["application.evt"]);
                Assert.Equal("system events", archive["System.evt"]);
                Assert.Contains(Environment.MachineName, archive["SystemInfo.nfo"]);
                AssertInOrder("isCreatingSysInfoFiles True", "isCreatingSysInfoFiles False");
            }
            finally
            {
                // Removes the variable and the key even when an assertion fails, so later tests
                // don't pick them up.
                Environment.SetEnvironmentVariable("EVENTLOG_DIR", null);
                Registry.LocalMachine.DeleteSubKeyTree(Resources.MsInfoRegistryKey);
            }
        }

        [Fact]
        public void ArchiveReplacesTheCollectedFiles()
        {
            Write(Path.Combine(diagnosticsFolder, "stale.txt"), "from an earlier run");
            Write(Path.Combine(userFolder, "settings.aac"), "settings");
            // The name is stamped with hours and minutes during the run, so either minute is
            // accepted: a run from 09:59 to 10:00 may produce T1_Product_0959.zip or
            // T1_Product_1000.zip.
            var before = DateTime.Now.ToString("HHmm");

            var parameters = Run(p =>
            {
                p.createDiagnosticFile = true;
                p.includeConfigurationFiles = true;
            });

            var after = DateTime.Now.ToString("HHmm");
            Assert.Contains(Path.GetFileName(parameters.zipFilePath), new[] { "T1_Product_" + before + ".zip", "T1_Product_" + after + ".zip" });
            // stale.txt from an earlier run is gone along with the collected copies, leaving only
            // the archive.
            Assert.Equal(new[] { parameters.zipFilePath }, Directory.GetFiles(diagnosticsFolder));
            Assert.Equal(new[] { "Diagnostics.txt", "settings.aac" }, ReadArchive(parameters.zipFilePath).Keys.OrderBy(name => name));
            AssertInOrder("isCompressingFiles True", "isCompressingFiles False", "resetProgressState", "finishDiagnostics");
        }

        [Fact]
        public void FileThatCannotBeCopiedIsWarnedAndTheRestAreCopied()
        {
            Write(Path.Combine(userFolder, "a.aac"), "a");
            Write(Path.Combine(userFolder, "b.aac"), "b");
            Write(Path.Combine(userFolder, "c.aac"), "c");
            // Folders stand where b.aac's copy would go (Mono copies into one level of folder); Initialize clears only files.
            Directory.CreateDirectory(Path.Combine(diagnosticsFolder, "b.aac", "b.aac"));

            var parameters = Run(p => p.includeConfigurationFiles = true);

            Assert.Equal(new[] { "a.aac", "c.aac" }, ReadArchive(parameters.zipFilePath).Keys.OrderBy(name => name));
            // Exactly one warning: the blocked copy raises UnauthorizedAccessException, and
            // copying carries on with c.aac.
            Assert.IsType<UnauthorizedAccessException>(Assert.Single(warnings));
        }

        [Fact]
        public void AutomaticSendUploadsTheArchiveAndDeletesIt()
        {
            var ftpFolder = Directory.CreateDirectory(Path.Combine(root, "ftp")).FullName;
            // Starts a local, writable FTP server with pyftpdlib on port 2121, serving ftpFolder
            // to a fixed user, as the upload target.
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p 2121 -w -d \"" + ftpFolder + "\" -u example-user -P \"<ftp-password>\"") { UseShellExecute = false });
            try
            {
                WaitUntilListening(2121);

                var parameters = Run(p =>
                {
                    p.createDiagnosticFile = true;
                    p.automaticallySendFiles = true;
                });

                // A successful upload deletes the local archive, so the copy in ftpFolder is read
                // instead.
                Assert.False(File.Exists(parameters.zipFilePath));
                var sent = Path.Combine(ftpFolder, Path.GetFileName(parameters.zipFilePath));
                Assert.Equal(new[] { "Diagnostics.txt" }, ReadArchive(sent).Keys);
                AssertInOrder("preSend", "isSendingFiles True", "isSendingFiles False", "postSend");
                Assert.Empty(warnings);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void FailedSendIsWarnedAndKeepsTheArchive()
        {
            // No flags and no FTP server: an archive is still made, and the upload fails.
            var parameters = Run(p => p.automaticallySendFiles = true);

            // The failed upload leaves the archive in place and reports a single WebException
            // through logWarn; postSend and finishDiagnostics still fire.
            Assert.True(File.Exists(parameters.zipFilePath));
            Assert.IsType<System.Net.WebException>(Assert.Single(warnings));
            AssertInOrder("isSendingFiles True", "isSendingFiles False", "postSend", "finishDiagnostics");
        }

        /// <summary>
        /// Runs one diagnostic with ticket T1 and product Product, which give the T1_Product_
        /// archive prefix, after setFlags turns on the options under test. Returns the parameters
        /// so callers can read zipFilePath.
        /// </summary>
        private RunDiagnosticsParameters Run(Action<RunDiagnosticsParameters> setFlags)
        {
            var parameters = new RunDiagnosticsParameters { diagnosticsFolder = diagnosticsFolder, ticketNumber = "T1", product = "Product" };
            setFlags(parameters);
            var finished = new ManualResetEvent(false);
            // Locks because callbacks may run on a thread other than the test's.
            Action<string> record = name =>
            {
                lock (events)
                    events.Add(name);
            };
            var callbacks = new RunDiagnosticsCallbacks
            {
                initialization = () => record("initialization"),
                resetProgressState = () => record("resetProgressState"),
                setInitialProgressState = () => record("setInitialProgressState"),
                isCreatingDiagnosticFile = value => record("isCreatingDiagnosticFile " + value),
                doneCopyingConfigurationFiles = () => record("doneCopyingConfigurationFiles"),
                doneCopyingHistoryFiles = () => record("doneCopyingHistoryFiles"),
                doneCopyingCrashDumps = () => record("doneCopyingCrashDumps"),
                doneCopyingPatchManagementConfigurationFiles = () => record("doneCopyingPatchManagementConfigurationFiles"),
                doneCopyingPatchManagementHistoryFiles = () => record("doneCopyingPatchManagementHistoryFiles"),
                isGatheringLogFiles = value => record("isGatheringLogFiles " + value),
                isCreatingSysInfoFiles = value => record("isCreatingSysInfoFiles " + value),
                isCompressingFiles = value => record("isCompressingFiles " + value),
                preSend = () => record("preSend"),
                isSendingFiles = value => record("isSendingFiles " + value),
                postSend = () => record("postSend"),
                logWarn = ex =>
                {
                    lock (warnings)
                        warnings.Add(ex);
                },
                finishDiagnostics = () =>
                {
                    record("finishDiagnostics");
                    finished.Set();
                }
            };

            // May return before the work ends; the wait below is what makes the run synchronous
            // for the test.
            new RunDiagnostics(callbacks).RunDiagnostic(parameters);

            // Fails the test after 60 seconds rather than hanging if finishDiagnostics never
            // fires.
            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(60)), "finishDiagnostics did not fire");
            return parameters;
        }

        /// <summary>
        /// Maps each file entry's name to its text, decrypted with the Resources password and
        /// decoded as UTF-8; directory entries are dropped. Duplicate names would make ToDictionary
        /// throw.
        /// </summary>
        private static Dictionary<string, string> ReadArchive(string path)
        {
            using (var zip = ZipFile.Read(path))
            {
                return zip.Entries.Where(entry => !entry.IsDirectory).ToDictionary(entry => entry.FileName, entry =>
                {
                    var content = new MemoryStream();
                    entry.ExtractWithPassword(content, Resources.ZipPassword);
                    return Encoding.UTF8.GetString(content.ToArray());
                });
            }
        }

        private void AssertInOrder(params string[] expected)
        {
            // Uses each name's last occurrence: with events A, B, A, C, expecting B then A gives
            // positions 1 and 2 and passes, although A also fired before B. A missing name gives
            // -1 and fails.
            var positions = expected.Select(name => events.LastIndexOf(name)).ToList();
            Assert.DoesNotContain(-1, positions);
            Assert.Equal(positions.OrderBy(position => position), positions);
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private void WriteTempFile(string name, string text)
        {
            var path = Path.Combine(Path.GetTempPath(), name);
            tempFiles.Add(path);
            File.WriteAllText(path, text);
        }

        private static void WaitUntilListening(int port)
        {
            // Retries every 100 ms; attempts 0 to 99 swallow the SocketException, and the 101st
            // failure lets it propagate, so the wait gives up after about ten seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
