// Plain stand-in for the maker's web service client (lorrevia.com.UCS.WebGate), which can't be
// had here: whether this node is the primary of its cluster is read from the agent's settings
// file, key IsPrimary, in place of asking the web service.
using System;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.WebGate {

    public class UCSWebProxy : IDisposable {
        public string ResultMessage { get; private set; } = string.Empty;

        public bool GetIsPrimary(out bool outIsPrimary) {
            string[] tempValues = INIAgentENV.Read()["IsPrimary"].Params;
            outIsPrimary = false;
            if (tempValues.Length == 0) {
                ResultMessage = "IsPrimary is not set in " + INIAgentENV.c_FileName;
                return false;
            }
            outIsPrimary = bool.Parse(tempValues[0]);
            return true;
        }

        public void Dispose() {
        }
    }
}
