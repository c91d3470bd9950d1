// Stands in for the updater program that the studio starts to install a downloaded update
// (MainWindow.LaunchUpdater): it waits for the studio to end, puts the package in place of the
// program file and starts that file again. It is not part of the program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AIModelStudioWpf.Updater
{
    public static class Program
    {
        /// <summary>
        /// Arguments as LaunchUpdater passes them: --parent-pid, --package, --target, --version and
        /// --exe, each followed by its value. Returns 1 when the update could not be put in place.
        /// </summary>
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            try
            {
                // A parent that has already ended is no longer found. HasExited is polled because
                // Mono's WaitForExit returns at once for a process that it did not start.
                try
                {
                    Process parent = Process.GetProcessById(int.Parse(options["--parent-pid"]));
                    while (!parent.HasExited) Thread.Sleep(200);
                }
                catch (ArgumentException) { }
                string exe = Path.Combine(options["--target"], options["--exe"]);
                File.Copy(options["--package"], exe, true);
                Console.WriteLine("updated " + exe + " to " + (options.ContainsKey("--version") ? options["--version"] : ""));
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = options["--target"] });
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("update failed: " + ex.Message);
                return 1;
            }
        }
    }
}
