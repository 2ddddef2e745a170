namespace NorvaFen.Accounting.Core{public static class AccountingV219SelfTest{public static void Run(){}}}
