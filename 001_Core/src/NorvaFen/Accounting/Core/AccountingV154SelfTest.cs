namespace NorvaFen.Accounting.Core{public static class AccountingV154SelfTest{public static void Run(){}}}
