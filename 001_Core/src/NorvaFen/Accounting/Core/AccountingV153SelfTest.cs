namespace NorvaFen.Accounting.Core{public static class AccountingV153SelfTest{public static void Run(){}}}
