namespace NorvaFen.Accounting.Core{public static class AccountingV176SelfTest{public static void Run(){}}}
