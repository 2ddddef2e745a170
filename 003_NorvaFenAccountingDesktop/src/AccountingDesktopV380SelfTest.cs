/*
 * Checks how the dependency closure treats .NET Framework 4.8 facade assemblies. Two known facade
 * names must be recognised and an invented name rejected. Each facade must then resolve from its
 * full assembly name to a runtime path that is not blank. The checkpoint must also be at least
 * 0.380, and each failed check throws with its own message.
 */
using System;
using System.Reflection;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>
    /// v0.380 Windows-safe self-test retention. Remains active so promotion stays fail-closed.
    /// </summary>
    public static class AccountingDesktopV380SelfTest
    {
        public static void Run()
        {
            if (!AccountingBuildIdentity.IsCheckpointAtLeast("0.380"))
            {
                throw new InvalidOperationException("Current checkpoint must include v0.380 .NET Framework facade runtime gate hardening.");
            }

            if (!AccountingManagedDependencyClosure.IsKnownNet48FacadeName("System.ValueTuple"))
            {
                throw new InvalidOperationException("System.ValueTuple must be recognized as a .NET Framework 4.8 facade.");
            }

            if (!AccountingManagedDependencyClosure.IsKnownNet48FacadeName("System.Runtime.InteropServices.RuntimeInformation"))
            {
                throw new InvalidOperationException("RuntimeInformation must be recognized as a .NET Framework 4.8 facade.");
            }

            // An invented name guards against a recogniser that would accept every name.
            if (AccountingManagedDependencyClosure.IsKnownNet48FacadeName("Definitely.Not.A.Framework.Facade"))
            {
                throw new InvalidOperationException("Unknown assemblies must not be accepted as framework facades.");
            }

            // runtimePath and resolver are reused by both resolve calls, and resolver is appended
            // to the error message when resolution fails.
            string runtimePath;
            string resolver;
            // A call passes only when TryResolveNet48Facade returns true and runtimePath is not
            // blank; a true result with an empty path still fails.
            if (!AccountingManagedDependencyClosure.TryResolveNet48Facade(
                    new AssemblyName("System.ValueTuple, Version=4.0.2.0, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51"),
                    out runtimePath,
                    out resolver) || string.IsNullOrWhiteSpace(runtimePath))
            {
                throw new InvalidOperationException("System.ValueTuple runtime facade must resolve: " + resolver);
            }

            // The two facades carry different public key tokens, so each one is resolved with its
            // own full display name.
            if (!AccountingManagedDependencyClosure.TryResolveNet48Facade(
                    new AssemblyName("System.Runtime.InteropServices.RuntimeInformation, Version=4.0.2.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"),
                    out runtimePath,
                    out resolver) || string.IsNullOrWhiteSpace(runtimePath))
            {
                throw new InvalidOperationException("RuntimeInformation runtime facade must resolve: " + resolver);
            }
        }
    }
}
