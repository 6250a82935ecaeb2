/*
 * Console driver for RunDiagnostics. It builds the parameters from the command line and wires
 * every callback to print its name, flag value or warning message on its own line. It then starts
 * the run, blocks until finishDiagnostics fires, and prints the archive path the run stored in the
 * parameters.
 */
using System;
using System.Threading;

namespace Zenvivio.Diagnostics.Example
{
    /// <summary>
    /// Does the support dialog's part: Example.exe diagnosticsFolder ticketNumber product [flag ...],
    /// each flag a field name of RunDiagnosticsParameters, such as includeLogFiles.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than three arguments ends the program here with IndexOutOfRangeException,
            // before any run starts.
            var parameters = new RunDiagnosticsParameters
            {
                diagnosticsFolder = args[0],
                ticketNumber = args[1],
                product = args[2]
            };
            // Each later argument is looked up as a public instance field by exact, case-sensitive
            // name and set to true, so "includeLogFiles createDiagnosticFile" turns on two flags.
            // An unknown name makes GetField return null, and SetValue then throws.
            for (int i = 3; i < args.Length; i++)
                typeof(RunDiagnosticsParameters).GetField(args[i]).SetValue(parameters, true);

            // Starts unset and is set only inside finishDiagnostics, which is what releases the
            // wait below.
            var finished = new ManualResetEvent(false);
            var callbacks = new RunDiagnosticsCallbacks
            {
                initialization = () => Console.WriteLine("initialization"),
                resetProgressState = () => Console.WriteLine("resetProgressState"),
                setInitialProgressState = () => Console.WriteLine("setInitialProgressState"),
                isCreatingDiagnosticFile = value => Console.WriteLine("isCreatingDiagnosticFile " + value),
                doneCopyingConfigurationFiles = () => Console.WriteLine("doneCopyingConfigurationFiles"),
                doneCopyingHistoryFiles = () => Console.WriteLine("doneCopyingHistoryFiles"),
                doneCopyingCrashDumps = () => Console.WriteLine("doneCopyingCrashDumps"),
                doneCopyingPatchManagementConfigurationFiles = () => Console.WriteLine("doneCopyingPatchManagementConfigurationFiles"),
                doneCopyingPatchManagementHistoryFiles = () => Console.WriteLine("doneCopyingPatchManagementHistoryFiles"),
                isGatheringLogFiles = value => Console.WriteLine("isGatheringLogFiles " + value),
                isCreatingSysInfoFiles = value => Console.WriteLine("isCreatingSysInfoFiles " + value),
                isCompressingFiles = value => Console.WriteLine("isCompressingFiles " + value),
                preSend = () => Console.WriteLine("preSend"),
                isSendingFiles = value => Console.WriteLine("isSendingFiles " + value),
                postSend = () => Console.WriteLine("postSend"),
                logWarn = ex => Console.WriteLine("logWarn " + ex.Message),
                finishDiagnostics = () =>
                {
                    Console.WriteLine("finishDiagnostics");
                    finished.Set();
                }
            };

            new RunDiagnostics(callbacks).RunDiagnostic(parameters);
            // Waits with no timeout, so the program never exits if finishDiagnostics is not
            // called.
            finished.WaitOne();
            Console.WriteLine(parameters.zipFilePath);
        }
    }
}
