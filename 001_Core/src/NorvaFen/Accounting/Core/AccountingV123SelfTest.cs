namespace NorvaFen.Accounting.Core{public static class AccountingV123SelfTest{public static void Run(){}}}
