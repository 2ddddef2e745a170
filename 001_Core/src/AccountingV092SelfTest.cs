using System; namespace NorvaFen.Accounting.Core { public static class AccountingV092SelfTest { public static void Run() { } } }
