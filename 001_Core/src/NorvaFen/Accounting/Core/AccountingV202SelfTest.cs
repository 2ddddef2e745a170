using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV202SelfTest{public static void Run(){PayrollEmployeePolicy.Demand(new PayrollEmployeeDraft{OrganizationId=1,Code="E1",DisplayName="Employee",StartDateLocal=new DateTime(2026,1,1),CurrencyCode="UAH"});}}}
