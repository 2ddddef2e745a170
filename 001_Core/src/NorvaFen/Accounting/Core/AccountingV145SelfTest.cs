namespace NorvaFen.Accounting.Core{public static class AccountingV145SelfTest{public static void Run(){}}}
