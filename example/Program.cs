/*
 * Runs one watch task from the console; its one argument, the settings folder, goes into
 * INISystem.INIFileFolderPath before any settings object is made. One NTServiceBase is shared:
 * Ctrl+C sets its stop demand, the loop polls it, and WTCSQLServer gets it too. Initialize runs
 * once before the first pass, and Finally runs once after the last.
 */
using System;
using System.Threading;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.Watch.Example {

    /// <summary>
    /// Does the watch service's part: installs the task where it is missing, then runs a pass at
    /// once and again every IntervalSeconds until Ctrl+C.
    /// </summary>
    public class Program {
        public static int Main(string[] inArgs) {
            if (inArgs.Length != 1) {
                Console.Error.WriteLine("usage: Example SETTINGSFOLDER");
                return 2;
            }
            INISystem.INIFileFolderPath = inArgs[0];

            INIWatchSRV tempINIWatchSRV = new INIWatchSRV();
            // The ?? installs the task only when FoundINIWatchTask finds none under MyTaskCD.
            INIWatchTask tempINIWatchTask = tempINIWatchSRV.FoundINIWatchTask(WTCSQLServer.MyTaskCD) ?? WTCSQLServer.Install(tempINIWatchSRV);
            NTServiceBase tempNTServiceBase = new NTServiceBase();
            // Cancelling the event keeps the process alive, so the loop can end and Finally still
            // runs.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; tempNTServiceBase.DemandStop(); };

            WTCSQLServer tempWTCSQLServer = new WTCSQLServer(tempINIWatchSRV, tempINIWatchTask, tempNTServiceBase, "Example");
            tempWTCSQLServer.Initialize();
            while (!tempNTServiceBase.StateOfStopDemand) {
                int tempReturnCode = tempWTCSQLServer.Watch();
                string tempCheck = tempINIWatchTask.UseReturnCodeCheck ? (tempINIWatchTask.NormalCodeList.Contains(tempReturnCode) ? ", normal" : ", not normal") : string.Empty;
                Console.WriteLine(DateTime.Now + " pass returned " + tempReturnCode + tempCheck);

                // The wait starts after a pass ends, so passes start IntervalSeconds plus the
                // pass's own run time apart.
                DateTime tempNext = DateTime.UtcNow.AddSeconds(tempINIWatchTask.IntervalSeconds);
                while (!tempNTServiceBase.StateOfStopDemand && DateTime.UtcNow < tempNext) {
                    Thread.Sleep(BRGEnvironments.DefaultServiceSleepIntervalMilliSeconds);
                }
            }
            tempWTCSQLServer.Finally();
            return 0;
        }
    }
}
