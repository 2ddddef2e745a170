namespace NorvaFen.Accounting.Core{public static class AccountingV149SelfTest{public static void Run(){}}}
