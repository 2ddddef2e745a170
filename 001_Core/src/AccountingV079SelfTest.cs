using System; namespace NorvaFen.Accounting.Core { public static class AccountingV079SelfTest { public static void Run() { } } }
