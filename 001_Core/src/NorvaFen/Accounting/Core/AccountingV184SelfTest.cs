namespace NorvaFen.Accounting.Core{public static class AccountingV184SelfTest{public static void Run(){}}}
