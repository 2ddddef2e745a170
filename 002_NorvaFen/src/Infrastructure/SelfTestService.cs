/*
 * Finds static classes (abstract and sealed in reflection) whose names end in "SelfTest" and that
 * have a parameterless static Run method, and runs them in ordinal name order. Each suite gets its
 * own folder and test database under one new temporary root, and its outcome and elapsed time go
 * into a SelfTestResult. After all suites finish, one line per suite is written to a timestamped
 * file in the log directory and the temporary root is deleted. An IOException in that step is
 * ignored, so the report is still returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace NorvaFen.Infrastructure
{
    public sealed class SelfTestResult
    {
        public string Name { get; set; } = string.Empty;
        public bool Passed { get; set; }
        public string Message { get; set; } = string.Empty;
        public long Milliseconds { get; set; }
    }

    public sealed class SelfTestReport
    {
        public List<SelfTestResult> Results { get; } = new List<SelfTestResult>();
        public string ReportPath { get; set; } = string.Empty;
        /// <summary>
        /// A report with no results counts as failed, so a run that matched no suite, for example
        /// because every requested name was unknown, never shows as passed.
        /// </summary>
        public bool Passed => Results.Count > 0 && Results.All(x => x.Passed);

        public string ToDisplayText()
        {
            int failed = Results.Count(x => !x.Passed);
            // At most the first five failed names are listed; with seven failures the text ends
            // with ": 7" and five names in brackets.
            return (failed == 0 ? "PASS" : "FAIL") + " · " + LocalizationService.T("наборів") + ": " + Results.Count + " · " + LocalizationService.T("провалено") + ": " + failed +
                (failed == 0 ? string.Empty : " (" + string.Join(", ", Results.Where(x => !x.Passed).Take(5).Select(x => x.Name)) + ")");
        }
    }

    /// <summary>
    /// Runs the program's own *SelfTest classes (their static Run()), each in a fresh temporary
    /// database of its own; the working database and devices are never used. Access stays as the
    /// licence or trial decides, so suites that need writes fail while the trial is inactive.
    /// </summary>
    public sealed class SelfTestService
    {
        public SelfTestReport Run()
        {
            return Run(null);
        }

        /// <summary>Runs the named suites only, or all of them when no name is given.</summary>
        public SelfTestReport Run(IEnumerable<string> names)
        {
            // Names are compared ordinally and case-sensitively with the type's simple name; an
            // empty list selects nothing, and the report then fails.
            var wanted = names == null ? null : new HashSet<string>(names, StringComparer.Ordinal);
            Type[] types;
            // A type whose assembly cannot load (the WPF screens where WPF is absent) is skipped.
            try { types = typeof(SelfTestService).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(x => x != null).ToArray(); }
            // Run is looked up as a static method, public or not, with no parameters; a matching
            // class without one is dropped. Sorting by name gives a stable run order.
            var suites = types
                .Where(x => x.IsAbstract && x.IsSealed && x.Name.EndsWith("SelfTest", StringComparison.Ordinal) && (wanted == null || wanted.Contains(x.Name)))
                .Select(x => new { Type = x, Run = x.GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) })
                .Where(x => x.Run != null)
                .OrderBy(x => x.Type.Name, StringComparer.Ordinal)
                .ToList();
            var report = new SelfTestReport();
            // A GUID in the folder name keeps two concurrent runs from sharing databases.
            string root = Path.Combine(Path.GetTempPath(), "NorvaFen-SelfTest-" + Guid.NewGuid().ToString("N"));
            foreach (var suite in suites)
            {
                var result = new SelfTestResult { Name = suite.Type.Name };
                var watch = Stopwatch.StartNew();
                string directory = Path.Combine(root, suite.Type.Name);
                Directory.CreateDirectory(directory);
                try
                {
                    // The object returned for the suite's database is disposed when Run returns or
                    // throws, before the next suite starts.
                    using (Database.InitializeAutomatedTestDatabaseForCurrentContext(Path.Combine(directory, "selftest.db")))
                        suite.Run.Invoke(null, null);
                    result.Passed = true;
                    result.Message = "OK";
                }
                catch (Exception exception)
                {
                    // MethodInfo.Invoke wraps an exception thrown inside Run in
                    // TargetInvocationException; unwrapping records the suite's own exception type
                    // and message.
                    Exception cause = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                    result.Message = cause.GetType().Name + ": " + cause.Message;
                }
                // The time includes creating the test database as well as running the suite.
                result.Milliseconds = watch.ElapsedMilliseconds;
                report.Results.Add(result);
            }
            try
            {
                var text = new StringBuilder();
                foreach (SelfTestResult result in report.Results)
                    text.AppendLine((result.Passed ? "PASS " : "FAIL ") + result.Name + " (" + result.Milliseconds + " ms) " + result.Message.Replace("\r", " ").Replace("\n", " "));
                report.ReportPath = Path.Combine(AppPaths.LogDirectory, "selftest-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(report.ReportPath, text.ToString(), new UTF8Encoding(false));
                // The temporary root is removed only after the report file has been written; if
                // the write throws IOException, the folder stays.
                Directory.Delete(root, true);
            }
            catch (IOException)
            {
            }
            return report;
        }
    }
}
