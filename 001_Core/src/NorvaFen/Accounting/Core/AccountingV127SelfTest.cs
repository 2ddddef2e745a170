namespace NorvaFen.Accounting.Core{public static class AccountingV127SelfTest{public static void Run(){}}}
