using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV188SelfTest{public static void Run(){if(ManagementDimensionPolicy.DemandCode(" STORE ")!="STORE")throw new InvalidOperationException("Management dimension policy invalid.");}}}
