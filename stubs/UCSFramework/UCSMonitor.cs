// Stand-in for the maker's lorrevia.com.UCS.Monitor, which can't be had here: each record is
// saved as one JSON file, every field named, in the folder Monitor beside the settings files.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.Monitor {

    public enum WatcherTypeCode {
        SQLServer,
        SQLServerWatchAgent
    }

    public abstract class MNTBase {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public WatcherTypeCode WatcherType { get; protected set; }
        public string NodeID { get; protected set; }
        public string DBName { get; protected set; }

        public void SaveUCSMonitorFile() {
            string tempFolder = Path.Combine(INISystem.INIFileFolderPath, "Monitor");
            Directory.CreateDirectory(tempFolder);
            string tempFileName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "_" + GetType().Name + "_" + Guid.NewGuid().ToString("N") + ".json";
            File.WriteAllText(Path.Combine(tempFolder, tempFileName), JsonSerializer.Serialize(this, GetType(), new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public class MNTDBSpace : MNTBase {
        public long MaximumBytes { get; private set; }
        public long AllocatedBytes { get; private set; }
        public long UsedBytes { get; private set; }

        public MNTDBSpace(WatcherTypeCode inWatcherType, string inNodeID, string inDBName, long inMaximumBytes, long inAllocatedBytes, long inUsedBytes) {
            WatcherType = inWatcherType;
            NodeID = inNodeID;
            DBName = inDBName;
            MaximumBytes = inMaximumBytes;
            AllocatedBytes = inAllocatedBytes;
            UsedBytes = inUsedBytes;
        }
    }

    public class MNTDBQuery : MNTBase {
        public string QueryCD { get; private set; }
        public string QueryString { get; private set; }
        public int RecordCount { get; private set; }
        public long MilliSeconds { get; private set; }
        public string ErrorMessage { get; private set; }

        public MNTDBQuery(WatcherTypeCode inWatcherType, string inNodeID, string inDBName, string inQueryCD, string inQueryString, int inRecordCount, long inMilliSeconds, string inErrorMessage) {
            WatcherType = inWatcherType;
            NodeID = inNodeID;
            DBName = inDBName;
            QueryCD = inQueryCD;
            QueryString = inQueryString;
            RecordCount = inRecordCount;
            MilliSeconds = inMilliSeconds;
            ErrorMessage = inErrorMessage;
        }
    }
}
