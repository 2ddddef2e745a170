using System; namespace NorvaFen.Accounting.Core { public static class AccountingV107SelfTest { public static void Run() { } } }
