/*
 * Runs an ordered series of environment checks for the desktop program and collects each outcome
 * as a report item. The checks cover: Windows platform, .NET Framework 4.8 or later, an x86
 * process, x86 PE machine types for the executable and the native SQLite library, the managed
 * dependency closure, an in-memory SQLite query, and a write probe in the database folder. Each
 * check calls Add once, which picks the success or failure message by outcome. Checks that can
 * throw are wrapped, so an exception becomes a failed item and the later checks still run. Every
 * item added here is marked required.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingRuntimePreflightItem
    {
        public string Code { get; set; }
        public bool Required { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; }
    }

    public sealed class AccountingRuntimePreflightReport
    {
        public List<AccountingRuntimePreflightItem> Items { get; private set; }
        public bool Passed
        {
            get
            {
                foreach (AccountingRuntimePreflightItem item in Items)
                {
                    // Only required items can fail the report; a failed item marked not required
                    // is ignored.
                    if (item.Required && !item.Passed) { return false; }
                }
                // With no items the report fails even though no item failed.
                return Items.Count > 0;
            }
        }
        public AccountingRuntimePreflightReport()
        {
            Items = new List<AccountingRuntimePreflightItem>();
        }
    }

    public static class AccountingRuntimePreflight
    {
        public static AccountingRuntimePreflightReport Run(string databasePath)
        {
            AccountingRuntimePreflightReport report = new AccountingRuntimePreflightReport();
            Add(report, "OS_WINDOWS", true, AccountingNetFrameworkDetector.IsWindowsPlatform(Environment.OSVersion.Platform), "Windows runtime detected.", "Windows RC acceptance requires Microsoft Windows.");
            int? netRelease = AccountingNetFrameworkDetector.DetectRelease();
            Add(report, "NET_FRAMEWORK_48", true, netRelease.HasValue && AccountingNetFrameworkDetector.IsNet48OrLater(netRelease.Value), ".NET Framework 4.8+ release " + (netRelease.HasValue ? netRelease.Value.ToString() : "unknown") + " detected.", ".NET Framework 4.8 or later was not detected in the Windows registry.");
            // Both tests must agree: a 4-byte pointer and a process that is not 64-bit.
            Add(report, "PROCESS_X86", true, IntPtr.Size == 4 && !Environment.Is64BitProcess, "Process is x86.", "Accounting must run as an x86 process.");

            // The PE header is read from the file behind the assembly that defines
            // AccountingBuildIdentity; a null result counts as a failure.
            ushort? exeMachine = AccountingPeArchitecture.ReadMachine(typeof(AccountingBuildIdentity).Assembly.Location);
            Add(report, "EXECUTABLE_PE_X86", true, exeMachine.HasValue && AccountingPeArchitecture.IsX86Machine(exeMachine.Value), "NorvaFen.Accounting executable PE machine is x86.", "NorvaFen.Accounting executable is missing, unreadable or not x86.");

            // The library is looked up in the application base directory, not the current working
            // directory.
            string sqliteNative = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "e_sqlite3.dll");
            ushort? nativeMachine = AccountingPeArchitecture.ReadMachine(sqliteNative);
            Add(report, "SQLITE_NATIVE_X86", true, File.Exists(sqliteNative) && nativeMachine.HasValue && AccountingPeArchitecture.IsX86Machine(nativeMachine.Value), "e_sqlite3.dll exists and its PE machine is x86.", "x86 e_sqlite3.dll is missing, unreadable or has the wrong PE architecture.");

            try
            {
                // Throwing here is caught below and recorded under the same code, so the report
                // still gets exactly one MANAGED_DEPENDENCY_CLOSURE item.
                AccountingManagedDependencyClosureReport closure = AccountingManagedDependencyClosure.Inspect(AppDomain.CurrentDomain.BaseDirectory);
                Add(report, "MANAGED_DEPENDENCY_CLOSURE", true, closure.Passed, "Managed runtime dependency closure resolved " + closure.References.Count.ToString() + " references.", "Managed runtime dependency closure has " + closure.UnresolvedCount.ToString() + " unresolved reference(s).");
            }
            catch (Exception ex) { Add(report, "MANAGED_DEPENDENCY_CLOSURE", true, false, String.Empty, "Managed runtime dependency closure failed: " + ex.Message); }

            try
            {
                // An in-memory database exercises both the managed provider and loading the native
                // library without creating any file.
                using (SqliteConnection conn = new SqliteConnection("Data Source=:memory:"))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT sqlite_version();";
                        // A null scalar converts to an empty string, which fails the check.
                        string version = Convert.ToString(cmd.ExecuteScalar());
                        Add(report, "SQLITE_OPEN", true, !String.IsNullOrWhiteSpace(version), "Microsoft.Data.Sqlite opened SQLite " + version + ".", "SQLite runtime smoke-test returned no version.");
                    }
                }
            }
            catch (Exception ex) { Add(report, "SQLITE_OPEN", true, false, String.Empty, "SQLite runtime smoke-test failed: " + ex.Message); }

            try
            {
                // A null path becomes empty, and GetFullPath then throws; a root path gives a null
                // directory and hits the explicit throw. Both cases end as a failed
                // DATA_ROOT_WRITE item.
                string folder = Path.GetDirectoryName(Path.GetFullPath(databasePath ?? String.Empty));
                if (String.IsNullOrWhiteSpace(folder)) { throw new InvalidOperationException("Database directory is unavailable."); }
                Directory.CreateDirectory(folder);
                // The "N" format gives 32 hex digits without hyphens, so the probe name cannot
                // clash with existing files or with concurrent runs.
                string probe = Path.Combine(folder, ".norvafen-accounting-write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "ok");
                // If the delete throws, the check fails even though the write succeeded.
                File.Delete(probe);
                Add(report, "DATA_ROOT_WRITE", true, true, "Accounting data directory is writable.", String.Empty);
            }
            catch (Exception ex) { Add(report, "DATA_ROOT_WRITE", true, false, String.Empty, "Accounting data directory is not writable: " + ex.Message); }
            return report;
        }

        /// <summary>
        /// Only one of the two messages is stored, chosen by passed; the other is discarded.
        /// </summary>
        private static void Add(AccountingRuntimePreflightReport report, string code, bool required, bool passed, string ok, string fail)
        {
            report.Items.Add(new AccountingRuntimePreflightItem { Code = code, Required = required, Passed = passed, Message = passed ? ok : fail });
        }
    }
}
