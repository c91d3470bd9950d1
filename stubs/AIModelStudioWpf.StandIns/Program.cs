// Starts every stand-in on 127.0.0.1 and prints their addresses, until Enter is pressed.
using System;

namespace AIModelStudioWpf.StandIns
{
    public static class Program
    {
        public static void Main()
        {
            StandInSet set = StandInSet.Start();
            foreach (var pair in set.Addresses) Console.WriteLine(pair.Key + " " + pair.Value);
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
        }
    }
}
