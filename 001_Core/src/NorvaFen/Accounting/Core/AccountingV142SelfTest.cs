namespace NorvaFen.Accounting.Core{public static class AccountingV142SelfTest{public static void Run(){}}}
