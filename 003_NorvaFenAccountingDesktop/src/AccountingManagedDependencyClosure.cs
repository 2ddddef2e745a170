using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NorvaFen.Accounting.Desktop
{
    public sealed class AccountingManagedDependencyReference
    {
        public string Referrer { get; set; }
        public string Reference { get; set; }
        public bool Resolved { get; set; }
        public string Resolver { get; set; }
        public string ResolvedPath { get; set; }
    }

    public sealed class AccountingManagedDependencyClosureReport
    {
        public List<AccountingManagedDependencyReference> References { get; private set; }
        public int UnresolvedCount
        {
            get { int count = 0; foreach (var item in References) if (!item.Resolved) count++; return count; }
        }
        /// <summary>An empty report fails: a closure with nothing inspected proves nothing.</summary>
        public bool Passed { get { return References.Count > 0 && UnresolvedCount == 0; } }
        public AccountingManagedDependencyClosureReport() { References = new List<AccountingManagedDependencyReference>(); }
    }

    /// <summary>
    /// Walks the references of the program's assembly and of every assembly they reach in the
    /// program folder; each must be found beside the program, in the framework or among the
    /// .NET Framework 4.8 facades.
    /// </summary>
    public static class AccountingManagedDependencyClosure
    {
        // Facades that .NET Framework 4.8 serves itself, with a type each that the framework holds.
        private static readonly Dictionary<string, string> Net48Facades = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "netstandard", "System.Object" },
            { "System.Runtime", "System.Object" },
            { "System.ValueTuple", "System.ValueTuple" },
            { "System.Runtime.InteropServices.RuntimeInformation", "System.Runtime.InteropServices.RuntimeInformation" },
            { "System.Collections", "System.Collections.Generic.List`1" },
            { "System.Threading", "System.Threading.Monitor" },
            { "System.Threading.Tasks", "System.Threading.Tasks.Task" },
            { "System.Diagnostics.Debug", "System.Diagnostics.Debug" },
            { "System.Globalization", "System.Globalization.CultureInfo" },
            { "System.IO", "System.IO.Stream" },
            { "System.Reflection", "System.Reflection.Assembly" },
            { "System.Resources.ResourceManager", "System.Resources.ResourceManager" },
            { "System.Runtime.Extensions", "System.Math" },
            { "System.Runtime.InteropServices", "System.Runtime.InteropServices.Marshal" },
            { "System.Text.Encoding", "System.Text.Encoding" },
            { "System.Text.Encoding.Extensions", "System.Text.UTF8Encoding" }
        };

        public static bool IsKnownNet48FacadeName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && Net48Facades.ContainsKey(name);
        }

        /// <summary>
        /// A known facade resolves to its file in the framework folder, or else to the framework
        /// assembly that holds its types.
        /// </summary>
        public static bool TryResolveNet48Facade(AssemblyName reference, out string runtimePath, out string resolver)
        {
            runtimePath = null;
            resolver = "not a known .NET Framework 4.8 facade";
            if (reference == null || !IsKnownNet48FacadeName(reference.Name)) return false;
            string runtime = RuntimeEnvironment.GetRuntimeDirectory();
            foreach (string candidate in new[] { Path.Combine(runtime, reference.Name + ".dll"), Path.Combine(runtime, "Facades", reference.Name + ".dll") })
            {
                if (File.Exists(candidate)) { runtimePath = candidate; resolver = "framework facade file"; return true; }
            }
            Type forwarded = typeof(object).Assembly.GetType(Net48Facades[reference.Name], false);
            if (forwarded == null) { resolver = "framework holds no " + Net48Facades[reference.Name]; return false; }
            runtimePath = typeof(object).Assembly.Location;
            resolver = "framework type " + forwarded.FullName;
            return true;
        }

        public static AccountingManagedDependencyClosureReport Inspect(string baseDirectory)
        {
            var report = new AccountingManagedDependencyClosureReport();
            string root = Path.GetFullPath(baseDirectory);
            var pending = new Queue<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pending.Enqueue(typeof(AccountingManagedDependencyClosure).Assembly.Location);
            while (pending.Count > 0)
            {
                string path = pending.Dequeue();
                Assembly assembly = Assembly.ReflectionOnlyLoadFrom(path);
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    var item = new AccountingManagedDependencyReference { Referrer = assembly.GetName().Name, Reference = reference.FullName };
                    report.References.Add(item);
                    string local = FindLocal(root, reference.Name);
                    string runtimePath, resolver;
                    if (local != null)
                    {
                        item.Resolved = true; item.Resolver = "program folder"; item.ResolvedPath = local;
                        if (seen.Add(local)) pending.Enqueue(local);
                    }
                    else if (TryLoadFramework(reference, out runtimePath))
                    {
                        item.Resolved = true; item.Resolver = "framework"; item.ResolvedPath = runtimePath;
                    }
                    else if (TryResolveNet48Facade(reference, out runtimePath, out resolver))
                    {
                        item.Resolved = true; item.Resolver = resolver; item.ResolvedPath = runtimePath;
                    }
                    else item.Resolver = resolver;
                }
            }
            return report;
        }

        private static string FindLocal(string root, string name)
        {
            foreach (string extension in new[] { ".dll", ".exe" })
            {
                string candidate = Path.Combine(root, name + extension);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private static bool TryLoadFramework(AssemblyName reference, out string runtimePath)
        {
            runtimePath = null;
            try
            {
                runtimePath = Assembly.ReflectionOnlyLoad(reference.FullName).Location;
                return true;
            }
            catch (IOException) { return false; }
            catch (BadImageFormatException) { return false; }
        }
    }
}
