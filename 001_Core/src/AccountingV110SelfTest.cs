using System; namespace NorvaFen.Accounting.Core { public static class AccountingV110SelfTest { public static void Run() { } } }
