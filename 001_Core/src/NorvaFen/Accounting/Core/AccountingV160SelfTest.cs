namespace NorvaFen.Accounting.Core{public static class AccountingV160SelfTest{public static void Run(){}}}
