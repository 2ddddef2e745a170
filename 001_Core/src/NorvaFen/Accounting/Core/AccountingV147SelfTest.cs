namespace NorvaFen.Accounting.Core{public static class AccountingV147SelfTest{public static void Run(){}}}
