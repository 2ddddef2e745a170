/*
 * Records the machine and runtime the acceptance run executed on. The runner prints this snapshot
 * in its text report and copies part of it into the JSON summary.
 */
using System;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingAcceptanceEnvironmentSnapshot
    {
        public string OsVersion { get; set; }
        public string ClrVersion { get; set; }
        public string ProcessArchitecture { get; set; }
        public string OperatingSystemArchitecture { get; set; }
        public int ProcessorCount { get; set; }
        public string BaseDirectory { get; set; }
    }

    public static class AccountingAcceptanceEnvironment
    {
        public static AccountingAcceptanceEnvironmentSnapshot Capture()
        {
            return new AccountingAcceptanceEnvironmentSnapshot
            {
                OsVersion = Environment.OSVersion.VersionString,
                ClrVersion = Environment.Version.ToString(),
                ProcessArchitecture = ArchitectureLabel(IntPtr.Size, Environment.Is64BitProcess),
                OperatingSystemArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                ProcessorCount = Environment.ProcessorCount,
                BaseDirectory = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty
            };
        }

        /// <summary>
        /// Both signals must agree. Pointer size 4 with a 32-bit process gives x86, size 8 with a
        /// 64-bit process gives x64, and any other pair, such as 8 with false, gives unknown.
        /// </summary>
        public static string ArchitectureLabel(int pointerSize, bool is64BitProcess)
        {
            if (pointerSize == 4 && !is64BitProcess)
            {
                return "x86";
            }

            if (pointerSize == 8 && is64BitProcess)
            {
                return "x64";
            }

            return "unknown";
        }
    }
}
