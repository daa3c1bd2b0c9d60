// Stand-in for the restart helper that the logout path starts: RestartApp.exe <pid> waits for
// that process to end, then starts Synapse.exe from its own folder again.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Ixtelin.Daltevia.RestartApp
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int pid;
            if (args.Length != 1 || !int.TryParse(args[0], out pid))
            {
                Console.Error.WriteLine("usage: RestartApp <pid>");
                return 1;
            }

            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // Polled: under Mono WaitForExit returns at once for a process it did not start.
                    while (!process.HasExited)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            catch (ArgumentException)
            {
                // No such process: it has already ended.
            }

            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Synapse.exe"));
            return 0;
        }
    }
}
