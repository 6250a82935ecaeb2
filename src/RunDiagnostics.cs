/*
 * Gathers diagnostic material into one folder, packs it into a password-protected zip and can
 * upload the zip by FTP. RunDiagnostic stores the parameters and starts a long-running task. That
 * task clears the folder's top-level files, resets progress, then runs seven gathering steps in
 * parallel, each gated by its own flags and reporting through the optional delegates in
 * RunDiagnosticsCallbacks. When every step has ended, even with failures, a continuation logs the
 * exceptions and calls FinishDiagnostics, which zips the folder, deletes the gathered copies,
 * sends the archive when asked and deletes it after a successful upload. The parameters object is
 * shared by all steps, and zipFilePath is written back during zipping.
 */
using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Zenvivio.Diagnostics.Properties;
using Product;

namespace Zenvivio.Diagnostics
{
    /// <summary>
    /// Each hook is null-checked before use, so any of them may be left unset. They are called from
    /// worker threads, and several parallel steps can call them at the same moment, so a UI handler
    /// has to marshal to its own thread. The UpdateBool hooks receive true when a step starts and
    /// false when it ends.
    /// </summary>
    public class RunDiagnosticsCallbacks
    {
        public delegate void DoneProcessing();

        public delegate void FinishDiagnosticsFunc();

        public delegate void Initialization();

        public delegate void LogWarn(Exception ex);

        public delegate void PostSend();

        public delegate void PreSend();

        public delegate void ResetProgressStateFunc();

        public delegate void SetInitialProgressStateFunc();

        public delegate void UpdateBool(bool newValue);

        public DoneProcessing doneCopyingConfigurationFiles;

        public DoneProcessing doneCopyingCrashDumps;

        public DoneProcessing doneCopyingHistoryFiles;

        public DoneProcessing doneCopyingPatchManagementConfigurationFiles;

        public DoneProcessing doneCopyingPatchManagementHistoryFiles;

        public FinishDiagnosticsFunc finishDiagnostics;

        public Initialization initialization;

        public LogWarn logWarn;

        public PostSend postSend;

        public PreSend preSend;

        public ResetProgressStateFunc resetProgressState;

        public SetInitialProgressStateFunc setInitialProgressState;

        public UpdateBool isCompressingFiles;

        public UpdateBool isCreatingDiagnosticFile;

        public UpdateBool isCreatingSysInfoFiles;

        public UpdateBool isGatheringLogFiles;

        public UpdateBool isSendingFiles;
    }

    /// <summary>
    /// diagnosticsFolder is both the gathering target and the place the archive is written.
    /// ZipFiles overwrites zipFilePath, so its input value is ignored; after the run it holds the
    /// archive path.
    /// </summary>
    public class RunDiagnosticsParameters
    {
        public bool automaticallySendFiles;

        public bool createDiagnosticFile;

        public bool createSysInfoFiles;

        public bool includeConfigurationFiles;

        public bool includeCrashDumps;

        public bool includeHistoryFiles;

        public bool includeLogFiles;

        public string DefinitionsVersion_Directory = string.Empty;

        public string diagnosticsFolder = string.Empty;

        public string PatchManagementFolder = string.Empty;

        public string product = string.Empty;

        public string ticketNumber = string.Empty;

        public string zipFilePath = string.Empty;
    }

    public class RunDiagnostics
    {
        private RunDiagnosticsCallbacks callbacks;

        private RunDiagnosticsParameters parameters;

        /// <summary>
        /// Holds the top-level files of the diagnostics folder, listed just before the archive is
        /// saved. It stays null until ZipFiles runs, and these are exactly the files DeleteFiles
        /// removes.
        /// </summary>
        public IEnumerable<string> filesToSend;

        public RunDiagnostics(RunDiagnosticsCallbacks callbacks)
        {
            this.callbacks = callbacks;
        }

        /// <summary>
        /// Returns at once while the work runs on a dedicated task. Parallel.Invoke lets all seven
        /// steps finish even if some throw, then throws an AggregateException that faults the task.
        /// Flatten in the continuation unwraps nested aggregates, so each failed step is logged on
        /// its own. A second call before the first run ends replaces the shared parameters mid-run.
        /// </summary>
        public void RunDiagnostic(RunDiagnosticsParameters parameters)
        {
            this.parameters = parameters;
            Task.Factory.StartNew(() =>
           {
               // Must run first: it creates the folder and empties its top-level files, so the
               // gathering steps start from an empty target.
               Initialize();
               ResetProgressState();
               SetInitialProgressState();

               var parallelOptions = new ParallelOptions();
               parallelOptions.TaskScheduler = TaskScheduler.Default;
               // NOTE: Caller-Thread will block until all Actions in this parallel construct complete!
               Parallel.Invoke(parallelOptions,
                   () => CreateDiagnosticsFile(),
                   () => CopyConfigurationFiles(),
                   () => CopyCrashDumps(),
                   () => CopyHistoryFiles(),
                   () => CopyPatchManagementFiles(),
                   () => CopyAllLogFiles(),
                   () => RunMsInfoTool());
           }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
          .ContinueWith((task) =>
           {
               // A step that failed is reported; the files gathered so far are still packed.
               if (task.Exception != null && callbacks.logWarn != null)
                   foreach (var ex in task.Exception.Flatten().InnerExceptions)
                       callbacks.logWarn(ex);
               // FinishDiagnostics runs inside this continuation, so an exception from zipping or
               // sending ends the continuation before the finishDiagnostics callback is reached.
               FinishDiagnostics();
           }, CancellationToken.None, TaskContinuationOptions.LongRunning | TaskContinuationOptions.AttachedToParent, TaskScheduler.Default);
        }

        /// <summary>
        /// Backs up the named Windows event log into the diagnostics folder through the native
        /// event-log API. It is gated on createSysInfoFiles, not on includeLogFiles, even though
        /// the log step calls it.
        /// </summary>
        private void BackupEventLog(string logType, string fileName)
        {
            if (parameters.createSysInfoFiles)
            {
                var handle = NativeMethods.OpenEventLog(null, logType);
                NativeMethods.BackupEventLog(handle, Path.Combine(parameters.diagnosticsFolder, fileName));
                NativeMethods.CloseEventLog(handle);
            }
        }

        /// <summary>
        /// The log sources run one after another inside a single parallel branch, between the true
        /// and false calls of isGatheringLogFiles.
        /// </summary>
        private void CopyAllLogFiles()
        {
            if (callbacks.isGatheringLogFiles != null)
                callbacks.isGatheringLogFiles(true);

            // Patch-management logs are copied whenever the build is premium, regardless of
            // includeLogFiles.
            CopyPatchManagementLogFiles();
            CopyLogFiles();
            CopyInstallLogFiles();
            // Uses the same mask and the same target root as CopyLogFiles. Because it runs later,
            // a file such as app.log present in both sources ends up as the user copy.
            CopyUserLogFiles();
            BackupEventLog(Resources.ApplicationEventLogName, Resources.AppEventFileName);
            BackupEventLog(Resources.SystemEventLogName, Resources.SystemEventFileName);
            if (callbacks.isGatheringLogFiles != null)
                callbacks.isGatheringLogFiles(false);
        }

        private void CopyConfigurationFiles()
        {
            if (parameters.includeConfigurationFiles)
            {
                // Per-user and machine-wide configuration files share the folder root. A
                // machine-wide file with the same name as a per-user one overwrites it, because
                // that copy runs second.
                CopyFiles(Utils.UserFilePath, Resources.ConfigurationFileMask);

                // copy company wide config files
                var commonDataFolderPath = Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                            "ZENVIVIO");
                CopyFiles(commonDataFolderPath, Resources.ConfigurationFileMask);

                if (callbacks.doneCopyingConfigurationFiles != null)
                    callbacks.doneCopyingConfigurationFiles();
            }
        }

        private void CopyCrashDumps()
        {
            if (parameters.includeCrashDumps)
            {
                if (callbacks.doneCopyingCrashDumps != null)
                    callbacks.doneCopyingCrashDumps();
            }
        }

        public void CopyFiles(string path, string mask, string subfolder = "")
        {
            // A missing source folder is skipped silently; a failure on one file is reported
            // through logWarn and the remaining files are still copied. Files land in subfolder
            // of the diagnostics folder, created as needed.
            if (Directory.Exists(path))
            {
                // Not recursive: only files directly inside path that match mask are copied.
                var files = Directory.GetFiles(path, mask);
                foreach (var fileName in files)
                {
                    try
                    {
                        // Path.Combine skips the empty default subfolder, so a file lands at the
                        // folder root, for example <diagnosticsFolder>\app.log.
                        var copyToFile = Path.Combine(parameters.diagnosticsFolder, subfolder, Path.GetFileName(fileName));
                        Directory.CreateDirectory(Path.GetDirectoryName(copyToFile));

                        // File.Copy cannot overwrite a read-only target, so its attributes are
                        // reset first.
                        if (File.Exists(copyToFile))
                            File.SetAttributes(copyToFile, FileAttributes.Normal);

                        File.Copy(fileName, copyToFile, true);
                    }
                    catch (Exception ex)
                    {
                        if (callbacks.logWarn != null)
                            callbacks.logWarn(ex);
                    }
                }
            }
        }

        private void CopyFilesFromSubfolders(string path, string mask)
        {
            // Only the immediate subfolders are searched, one level deep; files directly in the
            // path are not included. GetDirectories throws if the path does not exist, unlike
            // CopyFiles. Each subfolder's files go to History\<subfolder>, so files of the same name
            // neither overwrite each other nor the top-level configuration files.
            foreach (var dir in Directory.GetDirectories(path))
            {
                // For example, a subfolder named Backup1 sends its files to
                // <diagnosticsFolder>\History\Backup1\.
                CopyFiles(dir, mask, Path.Combine("History", Path.GetFileName(dir)));
            }
        }

        private void CopyHistoryFiles()
        {
            if (parameters.includeHistoryFiles)
            {
                // Only the subfolders of the user file path are read here; their top-level files
                // are handled by CopyConfigurationFiles.
                CopyFilesFromSubfolders(Utils.UserFilePath, Resources.ConfigurationFileMask);

                if (callbacks.doneCopyingHistoryFiles != null)
                    callbacks.doneCopyingHistoryFiles();
            }
        }

        private void CopyInstallLogFiles()
        {
            if (parameters.includeLogFiles)
            {
                // Install logs are taken from the current user's temp folder.
                CopyFiles(Path.GetTempPath(), Resources.InstallLogFileMask);
            }
        }

        private void CopyLogFiles()
        {
            if (parameters.includeLogFiles)
            {
                CopyFiles(Utils.AppLogFilePath, Resources.LogFileMask);
            }
        }

        /// <summary>
        /// Every branch that copies nothing still fires both done callbacks, so progress can
        /// complete. In the copying branch, the history callback fires once per subfolder that
        /// yielded files, so it may fire zero or several times. For example, with only
        /// includeHistoryFiles set, no mask is added, the list stays empty and neither callback
        /// fires. Exceptions here are not caught per file; they end the step and the continuation
        /// in RunDiagnostic reports them.
        /// </summary>
        private void CopyPatchManagementFiles()
        {
            //Check if the SKU is Premium, or if it is, it has Patchmanagement.
            if (SKU.IsPremiumBuildSku && !string.IsNullOrEmpty(parameters.PatchManagementFolder))
            {
                if (parameters.includeConfigurationFiles || parameters.includeLogFiles || parameters.includeHistoryFiles)
                {
                    // The target is created before anything is found to copy; DeleteFiles removes
                    // it after zipping.
                    Directory.CreateDirectory(parameters.PatchManagementFolder);

                    // DefinitionsVersion_Directory must exist, because GetDirectories throws
                    // otherwise. Only its immediate subfolders are scanned.
                    var subfolders = Directory.GetDirectories(parameters.DefinitionsVersion_Directory);
                    foreach (var folder in subfolders)
                    {
                        var dir = new DirectoryInfo(folder);
                        var files = new List<FileInfo>();

                        if (parameters.includeConfigurationFiles)
                        {
                            files.AddRange(dir.EnumerateFiles(Resources.ConfigurationFileMask));
                        }

                        if (parameters.includeLogFiles)
                        {
                            files.AddRange(dir.EnumerateFiles(Resources.CsvFileMask));
                            files.AddRange(dir.EnumerateFiles(Resources.TxtFileMask));
                        }

                        if (files.Count > 0)
                        {
                            var subfolder = Path.Combine(parameters.PatchManagementFolder, Path.GetFileName(folder));
                            Directory.CreateDirectory(subfolder);
                            foreach (var file in files)
                            {
                                // Keeps only the file name, so each source subfolder becomes one
                                // flat folder under PatchManagementFolder.
                                file.CopyTo(Path.Combine(subfolder, Path.GetFileName(file.FullName)), true);
                            }

                            if (callbacks.doneCopyingPatchManagementHistoryFiles != null)
                                callbacks.doneCopyingPatchManagementHistoryFiles();
                        }
                    }

                    if (parameters.includeConfigurationFiles)
                    {
                        // Top-level configuration files of the definitions directory go to the
                        // root of PatchManagementFolder, beside the per-subfolder copies.
                        var confFiles = Directory.GetFiles(parameters.DefinitionsVersion_Directory, Resources.ConfigurationFileMask);
                        for (int i = 0; i < confFiles.Length; i++)
                        {
                            File.Copy(confFiles[i], Path.Combine(parameters.PatchManagementFolder, Path.GetFileName(confFiles[i])), true);
                        }

                        if (callbacks.doneCopyingPatchManagementConfigurationFiles != null)
                            callbacks.doneCopyingPatchManagementConfigurationFiles();
                    }
                }
                else
                {
                    if (callbacks.doneCopyingPatchManagementConfigurationFiles != null)
                        callbacks.doneCopyingPatchManagementConfigurationFiles();

                    if (callbacks.doneCopyingPatchManagementHistoryFiles != null)
                        callbacks.doneCopyingPatchManagementHistoryFiles();
                }
            }
            else
            {
                if (callbacks.doneCopyingPatchManagementConfigurationFiles != null)
                    callbacks.doneCopyingPatchManagementConfigurationFiles();

                if (callbacks.doneCopyingPatchManagementHistoryFiles != null)
                    callbacks.doneCopyingPatchManagementHistoryFiles();
            }
        }

        private void CopyPatchManagementLogFiles()
        {
            //Check if the SKU is Premium, or if it is, it has Patchmanagement.
            if (SKU.IsPremiumBuildSku)
            {
                // Reads the patch log from a folder under the Windows directory, then install logs
                // matching the patch mask from the temp folder.
                CopyFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), Resources.PatchFolder), Resources.PatchLogFile);
                CopyFiles(Path.GetTempPath(), Resources.PatchManagementInstallLogMask);
            }
        }

        private void CopyUserLogFiles()
        {
            if (parameters.includeLogFiles)
            {
                CopyFiles(Utils.UserLogFilePath, Resources.LogFileMask);
            }
        }

        private void CreateDiagnosticsFile()
        {
            if (parameters.createDiagnosticFile)
            {
                if (callbacks.isCreatingDiagnosticFile != null)
                    callbacks.isCreatingDiagnosticFile(true);

                try
                {
                    // Overwrites any earlier Diagnostics.txt. If the write fails, the failure is
                    // logged and the false progress call still follows.
                    File.WriteAllText(Path.Combine(parameters.diagnosticsFolder, "Diagnostics.txt"), "ZENVIVIO Architecture: " + Utils.ServiceProcessTypeString());
                }
                catch (Exception ex)
                {
                    if (callbacks.logWarn != null)
                        callbacks.logWarn(ex);
                }

                if (callbacks.isCreatingDiagnosticFile != null)
                    callbacks.isCreatingDiagnosticFile(false);
            }
        }

        private void DeleteFiles()
        {
            // filesToSend was listed before the archive was saved, so the archive is not among
            // these files and survives the cleanup.
            foreach (var file in filesToSend.AsParallel().WithExecutionMode(ParallelExecutionMode.ForceParallelism))
            {
                try
                {
                    // File.Delete fails on read-only files, so the attribute is cleared first. A
                    // file that still cannot be removed is logged and the loop moves on.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    if (callbacks.logWarn != null)
                        callbacks.logWarn(ex);
                }
            }

            // The patch-management folder, when it was created, is removed recursively after the
            // per-file deletes; files in it are not in filesToSend because only top-level files
            // were listed.
            if (Directory.Exists(parameters.PatchManagementFolder))
            {
                Directory.Delete(parameters.PatchManagementFolder, true);
            }

            // The history files, copied into the History folder, are removed the same way.
            var historyFolder = Path.Combine(parameters.diagnosticsFolder, "History");
            if (Directory.Exists(historyFolder))
                Directory.Delete(historyFolder, true);
        }

        private void DeleteZipFile()
        {
            // Reached only after FtpFile reports success, so a failed upload leaves the archive in
            // place.
            File.Delete(parameters.zipFilePath);
        }

        private void FinishDiagnostics()
        {
            // Zipping and sending complete before progress is reset and finishDiagnostics fires,
            // so the callback can read zipFilePath.
            ZipAndTransfer();
            ResetProgressState();
            if (callbacks.finishDiagnostics != null)
                callbacks.finishDiagnostics();
        }

        /// <summary>
        /// A failed upload is only logged and returns false, so the caller keeps the local
        /// archive.
        /// </summary>
        private bool FtpFile()
        {
            if (callbacks.isSendingFiles != null)
                callbacks.isSendingFiles(true);

            var sent = false;
            try
            {
                // The remote name is the archive's own file name, inserted with the site into the
                // request format from resources.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(String.Format(Resources.FtpRequestFormat, Resources.FtpSite, Path.GetFileName(parameters.zipFilePath)));
                request.Method = "STOR";
                request.UseBinary = true;
                request.Credentials = new NetworkCredential("example-user", "<ftp-password>");

                // The whole archive is read into memory so ContentLength can be set to its exact
                // size before the stream is opened.
                var bytesToUpload = File.ReadAllBytes(parameters.zipFilePath);
                request.ContentLength = bytesToUpload.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytesToUpload, 0, bytesToUpload.Length);
                }

                // GetResponse finishes the STOR and raises any server error, so sent becomes true
                // only after it returns normally.
                using (request.GetResponse())
                {
                }
                sent = true;
            }
            catch (Exception ex)
            {
                //Log the exception, but still finish out the operation normally
                if (callbacks.logWarn != null)
                    callbacks.logWarn(ex);
            }

            if (callbacks.isSendingFiles != null)
                callbacks.isSendingFiles(false);
            return sent;
        }

        /// <summary>
        /// Directory.CreateDirectory also returns an existing folder, so a folder left by an
        /// earlier run is reused. Only its top-level files are deleted; subfolders stay.
        /// </summary>
        private void Initialize()
        {
            if (callbacks.initialization != null)
                callbacks.initialization();

            foreach (var file in Directory.CreateDirectory(parameters.diagnosticsFolder).GetFiles())
            {
                try
                {
                    // A read-only file would refuse deletion, so its attributes are reset first. A
                    // failure is logged and the other files are still removed.
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch (Exception ex)
                {
                    if (callbacks.logWarn != null)
                        callbacks.logWarn(ex);
                }
            }
        }

        private void ResetProgressState()
        {
            if (callbacks.resetProgressState != null)
                callbacks.resetProgressState();
        }

        /// <summary>
        /// Reads the tool's executable path from a registry value under HKLM and formats the
        /// command line with the diagnostics folder. WaitForExit blocks this parallel branch until
        /// the tool ends, so its output is in the folder before zipping starts. The false progress
        /// call comes from the Exited event, which runs on another thread.
        /// </summary>
        private void RunMsInfoTool()
        {
            if (parameters.createSysInfoFiles)
            {
                if (callbacks.isCreatingSysInfoFiles != null)
                    callbacks.isCreatingSysInfoFiles(true);

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Resources.MsInfoRegistryKey))
                {
                    string msInfoPath = (string)key.GetValue(Resources.MsInfoPathQuery);
                    string cmdLine = String.Format(Resources.MsInfoCommandLineFormat, parameters.diagnosticsFolder);

                    var info = new ProcessStartInfo();
                    info.Arguments = cmdLine;
                    info.CreateNoWindow = true;
                    info.FileName = msInfoPath;
                    info.RedirectStandardOutput = true;
                    // UseShellExecute must be false for RedirectStandardOutput to be allowed.
                    info.UseShellExecute = false;
                    info.WindowStyle = ProcessWindowStyle.Hidden;

                    using (var process = new Process())
                    {
                        process.EnableRaisingEvents = true;
                        process.Exited += (o, e) =>
                        {
                            if (callbacks.isCreatingSysInfoFiles != null)
                                callbacks.isCreatingSysInfoFiles(false);
                        };

                        process.StartInfo = info;
                        process.Start();
                        process.WaitForInputIdle();
                        process.WaitForExit();
                    }
                }
            }
        }

        private void SetInitialProgressState()
        {
            if (callbacks.setInitialProgressState != null)
                callbacks.setInitialProgressState();
        }

        private void ZipAndTransfer()
        {
            ZipFiles();

            // Without automatic sending, or when the upload fails, the archive stays in the
            // diagnostics folder at zipFilePath for the caller to use.
            if (parameters.automaticallySendFiles)
            {
                if (callbacks.preSend != null)
                    callbacks.preSend();

                // The archive is deleted only when the upload fully succeeded.
                if (FtpFile())
                    DeleteZipFile();

                if (callbacks.postSend != null)
                    callbacks.postSend();
            }
        }

        private void ZipFiles()
        {
            if (callbacks.isCompressingFiles != null)
                callbacks.isCompressingFiles(true);

            // The archive is compressed at the highest level, and its password comes from
            // resources.
            using (var zip = new ZipFile())
            {
                zip.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
                zip.Password = Resources.ZipPassword;

                // "HHmm" is a 24-hour clock, so runs at 02:15 and 14:15 get different names.
                var zipFileName = String.Format(Resources.ZipFileFormat, parameters.ticketNumber, parameters.product, DateTime.Now.ToString("HHmm"));
                // The archive is written inside the folder being zipped. AddDirectory lists the
                // entries before Save creates the file, so the archive does not contain itself.
                parameters.zipFilePath = Path.Combine(parameters.diagnosticsFolder, zipFileName);
                // ToList fixes the list now, so the archive saved a few lines later is not part of
                // it.
                filesToSend = Directory
                    .EnumerateFiles(parameters.diagnosticsFolder)
                    .ToList();

                // AddDirectory includes subfolders such as History and any patch-management folder
                // placed there, stored with paths relative to the diagnostics folder.
                zip.AddDirectory(parameters.diagnosticsFolder);
                zip.Save(parameters.zipFilePath);

                // Cleanup runs only after Save has returned, so every gathered file is already
                // packed before it is deleted.
                DeleteFiles();
            }

            if (callbacks.isCompressingFiles != null)
                callbacks.isCompressingFiles(false);
        }
    }
}
