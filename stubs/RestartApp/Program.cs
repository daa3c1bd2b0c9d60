// Stand-in for the restart helper that the logout path and the update stand-in start:
// RestartApp.exe <pid> [arguments] waits for that process to end, then starts Synapse.exe from its
// own folder again, with the arguments after the pid.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Ixtelin.Daltevia.RestartApp
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int pid;
            if (args.Length < 1 || !int.TryParse(args[0], out pid))
            {
                Console.Error.WriteLine("usage: RestartApp <pid> [arguments]");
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

            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Synapse.exe"), string.Join(" ", args.Skip(1)));
            return 0;
        }
    }
}
