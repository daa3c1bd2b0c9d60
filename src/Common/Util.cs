using System;

namespace Ixtelin.Daltevia.Common
{
    public static class Util
    {
        /// <summary>
        /// A few lines describing the operating system, the runtime and the machine, for the log.
        /// </summary>
        public static string GetSystemSignature()
        {
            return string.Format("OS: {0} ({1})\r\nRuntime: {2}\r\nMachine: {3}, {4} processors, {5} process",
                Environment.OSVersion.VersionString,
                Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit",
                Environment.Version,
                Environment.MachineName,
                Environment.ProcessorCount,
                Environment.Is64BitProcess ? "64 Bit" : "32 Bit");
        }
    }
}
