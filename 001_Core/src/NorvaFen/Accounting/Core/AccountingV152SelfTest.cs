namespace NorvaFen.Accounting.Core{public static class AccountingV152SelfTest{public static void Run(){}}}
