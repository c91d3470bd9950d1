// Stand-in infrastructure: starts the stand-ins together and names their addresses, which the
// prompt stand-in writes into the bundle it serves.
using System.Collections.Generic;

namespace AIModelStudioWpf.StandIns
{
    public sealed class StandInSet
    {
        /// <summary>Each stand-in's name and its base address.</summary>
        public readonly Dictionary<string, string> Addresses = new Dictionary<string, string>();

        public static StandInSet Start()
        {
            StandInSet set = new StandInSet();
            return set;
        }
    }
}
