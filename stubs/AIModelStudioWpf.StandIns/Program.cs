// Starts every stand-in on 127.0.0.1 and prints their addresses, until Enter is pressed. Given a
// version and a package file, the update stand-in publishes that file as that version.
using System;
using System.IO;

namespace AIModelStudioWpf.StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            StandInSet set = StandInSet.Start();
            if (args.Length >= 2)
            {
                byte[] package = File.ReadAllBytes(args[1]);
                set.Update.Publish(args[0], package, StandInServer.Sha256(package));
            }
            foreach (var pair in set.Addresses) Console.WriteLine(pair.Key + " " + pair.Value);
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
        }
    }
}
