// Stand-in for the maker's lorrevia.com.UCS.Common, which can't be had here: where the settings
// files are, and the agent's own settings that the watch task reads.
using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.Common {

    public class INISystem {
        /// <summary>
        /// The folder of the settings files; the program that starts the task sets it.
        /// </summary>
        public static string INIFileFolderPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// The agent's settings file, UCSAgent.ini, in the settings folder; read at each use.
    /// </summary>
    public class INIAgentENV {
        public const string c_FileName = "UCSAgent.ini";

        public static string WebServicePassword {
            get { return Read()["WebServicePassword"].GetStringSingleValue(string.Empty); }
        }

        public static bool IsMultiInstanceNode {
            get { return Read()["IsMultiInstanceNode"].GetBoolSingleValue(false); }
        }

        internal static INIFile Read() {
            return new INIFile(INISystem.INIFileFolderPath, c_FileName, true);
        }
    }

    public class UCSEnvironments {
        public const string SystemCD = "UCS";
    }
}
