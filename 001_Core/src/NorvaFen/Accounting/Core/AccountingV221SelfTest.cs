using System;
namespace NorvaFen.Accounting.Core{public static class AccountingV221SelfTest{public static void Run(){var h=AccountingDefaultPostingHandlers.ExpectedHandlerKeys();if(Array.IndexOf(h,"IntercompanyFundingOutV1")<0||Array.IndexOf(h,"IntercompanyFundingInV1")<0)throw new InvalidOperationException("Intercompany posting handlers missing.");}}}
