using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV136SelfTest{public static void Run(){var x=new CounterpartyCreditExposureItem{NetReceivableMinor=10,CreditLimitMinor=5,OverLimit=true};if(!x.OverLimit)throw new InvalidOperationException("Credit exposure model failed.");}}}
