namespace NorvaFen.Accounting.Core{public static class AccountingV212SelfTest{public static void Run(){}}}
