namespace NorvaFen.Accounting.Core{public static class AccountingV166SelfTest{public static void Run(){}}}
