namespace NorvaFen.Accounting.Core{public static class AccountingV155SelfTest{public static void Run(){}}}
