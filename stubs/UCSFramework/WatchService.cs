// Stand-in for the agent's watch service classes, which can't be had here: the task base class
// that the service calls, the installed tasks kept in the service's settings file, and the
// task's log writer. Written from the watch task's calls; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.BRGNTService;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.BRGNTService {

    /// <summary>
    /// Appends one line a message to the task's log file, Log/TASKCD.log beside the settings:
    /// time, level, message number and parameters, separated by tabs.
    /// </summary>
    public class LogWriterForWTC {
        private static readonly object s_Lock = new object();
        private string m_LogFilePath;

        public LogWriterForWTC(string inTaskCD) {
            m_LogFilePath = Path.Combine(INISystem.INIFileFolderPath, "Log", inTaskCD + ".log");
        }

        public void WriteLogInformationMessage(int inMessageNumber) {
            WriteLogInformationMessage(inMessageNumber, new string[0]);
        }

        public void WriteLogInformationMessage(int inMessageNumber, string[] inParameters) {
            doWrite("Information", inMessageNumber, inParameters);
        }

        public void WriteLogWarningMessage(int inMessageNumber, string[] inParameters) {
            doWrite("Warning", inMessageNumber, inParameters);
        }

        private void doWrite(string inLevel, int inMessageNumber, string[] inParameters) {
            string tempLine = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + inLevel + "\t" + inMessageNumber;
            foreach (string tempParameter in inParameters) {
                tempLine += "\t" + (tempParameter ?? string.Empty).Replace("\r", "").Replace("\n", "\\n");
            }
            lock (s_Lock) {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_LogFilePath)));
                File.AppendAllText(m_LogFilePath, tempLine + Environment.NewLine);
            }
        }
    }
}

namespace lorrevia.com.UCS.Watch {

    /// <summary>
    /// The base of a watch task: the service creates it, calls Initialize once, Watch on each
    /// interval and Finally at the end.
    /// </summary>
    public abstract class WTCBase {
        private INIWatchSRV m_INIWatchSRV;
        private INIWatchTask m_INIWatchTask;
        private NTServiceBase m_NTServiceBase;
        private string m_OwnerCD;
        private LogWriterForWTC m_LogWriterForWTC;

        protected WTCBase(INIWatchSRV inINIWatchSRV, INIWatchTask inINIWatchTask, NTServiceBase inNTServiceBase, string inTaskCD, string inOwnerCD) {
            m_INIWatchSRV = inINIWatchSRV;
            m_INIWatchTask = inINIWatchTask;
            m_NTServiceBase = inNTServiceBase;
            m_OwnerCD = inOwnerCD;
            m_LogWriterForWTC = new LogWriterForWTC(inTaskCD);
        }

        public abstract string TaskCD { get; }

        public abstract string TaskName { get; }

        public LogWriterForWTC LogWriterForWTC {
            get { return m_LogWriterForWTC; }
        }

        public bool StateOfStopDemand {
            get { return m_NTServiceBase.StateOfStopDemand; }
        }

        public virtual void Initialize() {
        }

        public virtual int Watch() {
            return 0;
        }

        public virtual void Finally() {
        }
    }

    public class INIWatchTasks : List<INIWatchTask> {
    }

    /// <summary>
    /// One installed task, kept as a record in the service's settings file.
    /// </summary>
    public class INIWatchTask {
        public enum ModuleTypeCode {
            UCS
        }

        public enum WatchDLLTypeCode {
            WTCSQLServer
        }

        private INIWatchTasks m_INIWatchTasks;

        public INIWatchTask(INIWatchTasks inINIWatchTasks) {
            m_INIWatchTasks = inINIWatchTasks;
            TaskCD = string.Empty;
            TaskName = string.Empty;
            NormalCodeList = new List<int>();
        }

        public string TaskCD { get; set; }
        public string TaskName { get; set; }
        public ModuleTypeCode ModuleType { get; set; }
        public WatchDLLTypeCode WatchDLLType { get; set; }
        public int IntervalSeconds { get; set; }
        public bool UseReturnCodeCheck { get; set; }
        public List<int> NormalCodeList { get; private set; }
        public int MaximumRuntimeSeconds { get; set; }

        internal string EncodeString {
            get {
                return new BSTRX(new string[] { TaskCD, TaskName, ModuleType.ToString(), WatchDLLType.ToString(), IntervalSeconds.ToString(), UseReturnCodeCheck.ToString(), string.Join(",", NormalCodeList), MaximumRuntimeSeconds.ToString() }).Plain;
            }
            set {
                BSTRX tempSTRX = new BSTRX(value, BSTRX.StringStyle.Plain);
                TaskCD = tempSTRX[0];
                TaskName = tempSTRX[1];
                ModuleType = Enum.Parse<ModuleTypeCode>(tempSTRX[2]);
                WatchDLLType = Enum.Parse<WatchDLLTypeCode>(tempSTRX[3]);
                IntervalSeconds = int.Parse(tempSTRX[4]);
                UseReturnCodeCheck = bool.Parse(tempSTRX[5]);
                NormalCodeList = new CSV(tempSTRX[6]).Items.Select(int.Parse).ToList();
                MaximumRuntimeSeconds = int.Parse(tempSTRX[7]);
            }
        }
    }

    /// <summary>
    /// The watch service's settings file, UCSWatchSRV.ini beside the others: the installed tasks.
    /// </summary>
    public class INIWatchSRV {
        public const string c_FileName = "UCSWatchSRV.ini";
        private const string c_Tasks = "Tasks";
        private INIFile m_INIFile;

        public INIWatchSRV() {
            m_INIFile = new INIFile(INISystem.INIFileFolderPath, c_FileName, false);
            INIWatchTasks = new INIWatchTasks();
            foreach (string tempEncodeString in m_INIFile[c_Tasks].Params) {
                INIWatchTask tempTask = new INIWatchTask(INIWatchTasks);
                tempTask.EncodeString = tempEncodeString;
                INIWatchTasks.Add(tempTask);
            }
        }

        public INIWatchTasks INIWatchTasks { get; private set; }

        public INIWatchTask FoundINIWatchTask(string inTaskCD) {
            return INIWatchTasks.Find(t => t.TaskCD == inTaskCD);
        }

        public void InstallTask(INIWatchTask inINIWatchTask) {
            INIWatchTasks.RemoveAll(t => t.TaskCD == inINIWatchTask.TaskCD);
            INIWatchTasks.Add(inINIWatchTask);
            doSave();
        }

        public void UninstallTask(string inTaskCD) {
            INIWatchTasks.RemoveAll(t => t.TaskCD == inTaskCD);
            doSave();
        }

        private void doSave() {
            m_INIFile[c_Tasks].Params = INIWatchTasks.Select(t => t.EncodeString).ToArray();
            m_INIFile.Save(UCSEnvironments.SystemCD);
        }
    }
}
