namespace NorvaFen.Accounting.Core{public static class AccountingV169SelfTest{public static void Run(){}}}
