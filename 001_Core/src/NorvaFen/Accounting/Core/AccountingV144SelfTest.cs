namespace NorvaFen.Accounting.Core{public static class AccountingV144SelfTest{public static void Run(){}}}
