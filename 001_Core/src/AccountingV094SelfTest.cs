using System; namespace NorvaFen.Accounting.Core { public static class AccountingV094SelfTest { public static void Run() { } } }
