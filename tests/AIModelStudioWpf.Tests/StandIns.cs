using System;
using AIModelStudioWpf.StandIns;

namespace AIModelStudioWpf.Tests
{
    /// <summary>
    /// Hosts the stand-ins once per test run and points the program's settings at them. Call
    /// Shared before the first use of a program class that reads a setting.
    /// </summary>
    internal static class StandIns
    {
        private static readonly Lazy<StandInSet> Set = new Lazy<StandInSet>(delegate
        {
            StandInSet set = StandInSet.Start();
            Environment.SetEnvironmentVariable("AIMS_UPDATE_MANIFEST_URL", set.Update.ManifestUrl);
            Environment.SetEnvironmentVariable("AIMS_PROMPT_SERVICE_URL", set.Prompt.BaseUrl);
            return set;
        });

        public static StandInSet Shared { get { return Set.Value; } }
    }
}
