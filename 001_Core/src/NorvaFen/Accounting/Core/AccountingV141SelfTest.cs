namespace NorvaFen.Accounting.Core{public static class AccountingV141SelfTest{public static void Run(){}}}
