// Stand-in for the CC ECM desktop client program: while it runs under the process name LORVOTROClient, the
// plug-in's automatic paths (auto-save, close handling, reopening) talk to the store. Prints the store.
using System;
using System.IO;
using System.Threading;

namespace AppClient
{
    public static class Program
    {
        public static void Main()
        {
            Directory.CreateDirectory(Store.Root);
            Console.WriteLine("CC ECM client stand-in, store: " + Store.Root);
            foreach (Document d in Store.All())
                Console.WriteLine("  " + d.Id + ": " + d.Location + (d.CheckedOut ? " (checked out)" : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
