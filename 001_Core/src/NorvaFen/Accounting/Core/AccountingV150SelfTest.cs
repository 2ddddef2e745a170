namespace NorvaFen.Accounting.Core{public static class AccountingV150SelfTest{public static void Run(){}}}
