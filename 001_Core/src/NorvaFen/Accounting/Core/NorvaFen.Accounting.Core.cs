/*
 * Turns accountable-person documents into journal entry drafts whose debit and credit lines are
 * equal. These documents are advance issue and return, expense report, employee-funded expense and
 * its reimbursement. The file also holds supporting user-role, permission, password, approval,
 * audit, backup and account-role types. Projection classes build an AccountingDocumentDraft with
 * an AccountablePerson component and a Funding component of equal amount. Each posting handler
 * reads a Draft snapshot, picks components through AccountablePostingPolicy, resolves account
 * roles through the build context, and tags lines with an Employee or funding dimension. Expense
 * handlers read components whose code starts with ExpenseRole:, and each suffix must appear in
 * AccountRoleCatalog.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Shared checks and lookups for the accountable posting handlers. Each method either returns a
    /// value or throws InvalidOperationException, which aborts the calling handler's Build.
    /// </summary>
    public static class AccountablePostingPolicy {
        /// <summary>
        /// Scans every component instead of stopping at the first match, so a repeated code is
        /// caught. Two Funding components throw Duplicate, none throws Missing, and exactly one is
        /// returned. Matching is ordinal string equality.
        /// </summary>
        public static AccountingDocumentComponentDraft One(AccountingDocumentSnapshot d,string code){AccountingDocumentComponentDraft x=null;foreach(AccountingDocumentComponentDraft c in d.Components){if(c.ComponentCode==code){if(x!=null)throw new InvalidOperationException("Duplicate accountable component: "+code);x=c;}}if(x==null)throw new InvalidOperationException("Missing accountable component: "+code);return x;}
        /// <summary>
        /// The person component must carry the whole document total, use the Employee dimension
        /// type and name a non-blank uid. For example, a total of 1000 with a person amount of 900
        /// throws.
        /// </summary>
        public static void Person(AccountingDocumentComponentDraft p,long total){if(p.AmountMinor!=total||p.DimensionTypeCode!="Employee"||String.IsNullOrWhiteSpace(p.DimensionValueStableUid))throw new InvalidOperationException("AccountablePerson component is invalid.");}
        /// <summary>
        /// Maps the funding dimension type to a chart role: CashAccount resolves RetailCash and
        /// BankAccount resolves BankCurrent. The match is case-sensitive, and any other type, null
        /// included, throws.
        /// </summary>
        public static long FundingAccount(PostingBuildContext c,AccountingDocumentComponentDraft x){if(x.DimensionTypeCode=="CashAccount")return c.Accounts.Resolve("RetailCash").AccountId;if(x.DimensionTypeCode=="BankAccount")return c.Accounts.Resolve("BankCurrent").AccountId;throw new InvalidOperationException("Funding must be CashAccount or BankAccount.");}
        /// <summary>
        /// Adds the type and uid pair to the line's Dimensions collection. Callers pass either
        /// Employee with the person uid or the funding component's own type and uid.
        /// </summary>
        public static void AddDim(JournalEntryLineDraft l,string type,string uid){l.Dimensions.Add(type,uid);}
    }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Posts an advance handed to an accountable person. It first rejects null inputs, a different
    /// document type, any status other than Draft and a non-positive total. It then demands exactly
    /// one AccountablePerson and one Funding component, both equal to the total.
    /// </summary>
    public sealed class AccountableAdvanceIssueV1PostingRuleHandler:IPostingRuleHandler { public const string Key="AccountableAdvanceIssueV1"; public string HandlerKey{get{return Key;}} public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(c==null||d==null||d.DocumentType!="AccountableAdvanceIssue"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Advance issue requires positive Draft.");AccountingDocumentComponentDraft p=AccountablePostingPolicy.One(d,"AccountablePerson"),f=AccountablePostingPolicy.One(d,"Funding");AccountablePostingPolicy.Person(p,d.TotalMinor);if(f.AmountMinor!=d.TotalMinor)throw new InvalidOperationException("Funding amount must equal total.");
// The entry takes the document id, organization and AccountingDateLocal, not the document date.
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
// Debit side is the AccountableAdvance role for the full total, tagged with the employee so the
// advance can be traced per person. A total of 1000 debits AccountableAdvance 1000.
JournalEntryLineDraft debit=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve("AccountableAdvance").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Advance issued to accountable person"};AccountablePostingPolicy.AddDim(debit,"Employee",p.DimensionValueStableUid);
// Credit side is the cash or bank account chosen by FundingAccount for the same total, tagged with
// the funding dimension. With CashAccount funding this credits RetailCash 1000.
JournalEntryLineDraft credit=new JournalEntryLineDraft{AccountId=AccountablePostingPolicy.FundingAccount(c,f),CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Advance funding"};AccountablePostingPolicy.AddDim(credit,f.DimensionTypeCode,f.DimensionValueStableUid);
// The debit is added before the credit. The two amounts are equal by construction and are still
// passed to AccountingInvariantPolicy.DemandBalanced before the draft is returned.
j.Lines.Add(debit);j.Lines.Add(credit);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Builds a manual advance-issue document. Both dates take the same value, currency is fixed to
    /// UAH, and the person and funding components each receive the full amount. The return and
    /// reimbursement-payment projections reuse this builder.
    /// </summary>
    public static class AccountableAdvanceIssueProjection { public static AccountingDocumentDraft Build(long o,DateTime date,long amount,string personUid,string fundingType,string fundingUid,string memo){AccountingDocumentDraft d=new AccountingDocumentDraft{OrganizationId=o,DocumentType="AccountableAdvanceIssue",DocumentDateLocal=date,AccountingDateLocal=date,CurrencyCode="UAH",TotalMinor=amount,SourceKind="Manual",Memo=memo};
// The person uid passes through AccountablePersonPolicy.DemandPersonUid. The component's Employee
// type and full amount are what AccountablePostingPolicy.Person checks at posting time.
d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="AccountablePerson",AmountMinor=amount,DimensionTypeCode="Employee",DimensionValueStableUid=AccountablePersonPolicy.DemandPersonUid(personUid)});
// The funding type and uid are stored as given. At posting, FundingAccount accepts only
// CashAccount or BankAccount.
d.Components.Add(new AccountingDocumentComponentDraft{ComponentCode="Funding",AmountMinor=amount,DimensionTypeCode=fundingType,DimensionValueStableUid=fundingUid});
// AccountingDocumentPolicy.DemandValidDraft runs on the finished draft, so the caller gets either
// a checked draft or an exception.
AccountingDocumentPolicy.DemandValidDraft(d);return d;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Clears an advance when the person hands unused money back. The checks mirror the issue
    /// handler but demand the AccountableAdvanceReturn document type.
    /// </summary>
    public sealed class AccountableAdvanceReturnV1PostingRuleHandler:IPostingRuleHandler { public const string Key="AccountableAdvanceReturnV1"; public string HandlerKey{get{return Key;}} public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(c==null||d==null||d.DocumentType!="AccountableAdvanceReturn"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Advance return requires positive Draft.");AccountingDocumentComponentDraft p=AccountablePostingPolicy.One(d,"AccountablePerson"),f=AccountablePostingPolicy.One(d,"Funding");AccountablePostingPolicy.Person(p,d.TotalMinor);if(f.AmountMinor!=d.TotalMinor)throw new InvalidOperationException("Funding amount must equal total.");
// Same entry header as the issue, dated by AccountingDateLocal.
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
// The sides are swapped relative to the issue: the funding account is debited. A 400 return funded
// by BankAccount debits BankCurrent 400.
JournalEntryLineDraft debit=new JournalEntryLineDraft{AccountId=AccountablePostingPolicy.FundingAccount(c,f),DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Unused advance returned"};AccountablePostingPolicy.AddDim(debit,f.DimensionTypeCode,f.DimensionValueStableUid);
// Crediting AccountableAdvance for the same amount lowers the person's advance, under the same
// Employee uid used at issue.
JournalEntryLineDraft credit=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve("AccountableAdvance").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Advance cleared by return"};AccountablePostingPolicy.AddDim(credit,"Employee",p.DimensionValueStableUid);
// Two equal lines, debit first, checked by DemandBalanced before return.
j.Lines.Add(debit);j.Lines.Add(credit);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Reuses the issue builder and only then changes DocumentType. The validation inside that
    /// builder therefore runs while the type still reads AccountableAdvanceIssue.
    /// </summary>
    public static class AccountableAdvanceReturnProjection { public static AccountingDocumentDraft Build(long o,DateTime date,long amount,string personUid,string fundingType,string fundingUid,string memo){AccountingDocumentDraft d=AccountableAdvanceIssueProjection.Build(o,date,amount,personUid,fundingType,fundingUid,memo);d.DocumentType="AccountableAdvanceReturn";return d;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Clears an advance with spent amounts. Only the person component is demanded and no Funding
    /// component is read. The person component must still equal the full total.
    /// </summary>
    public sealed class AccountableExpenseReportV1PostingRuleHandler:IPostingRuleHandler { public const string Key="AccountableExpenseReportV1"; public string HandlerKey{get{return Key;}} public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(c==null||d==null||d.DocumentType!="AccountableExpenseReport"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Expense report requires positive Draft.");AccountingDocumentComponentDraft p=AccountablePostingPolicy.One(d,"AccountablePerson");AccountablePostingPolicy.Person(p,d.TotalMinor);
// sum collects the expense-role amounts for comparison with the document total after the loop.
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};long sum=0;
// Each component whose code begins with ExpenseRole: (ordinal match) becomes one debit on the role
// named after the prefix. Other codes, AccountablePerson included, are skipped. The role must be
// known and the amount positive, and checked addition turns overflow into OverflowException.
// Example: ExpenseRole:OperatingExpense 300 and ExpenseRole:OtherExpense 200 give two debits and a
// sum of 500.
foreach(AccountingDocumentComponentDraft x in d.Components){if(x.ComponentCode.StartsWith("ExpenseRole:",StringComparison.Ordinal)){string role=AccountRoleCatalog.DemandKnown(x.ComponentCode.Substring("ExpenseRole:".Length));if(x.AmountMinor<=0)throw new InvalidOperationException("Expense-role component must be positive.");sum=checked(sum+x.AmountMinor);JournalEntryLineDraft l=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve(role).AccountId,DebitMinor=x.AmountMinor,CurrencyCode=d.CurrencyCode,Memo="Accountable expense: "+role};AccountablePostingPolicy.AddDim(l,"Employee",p.DimensionValueStableUid);j.Lines.Add(l);}}
// The totals must match exactly. With the lines above, a report total of 500 passes, while 600
// throws and no entry is returned.
if(sum!=d.TotalMinor)throw new InvalidOperationException("Expense-role total must equal report total.");
// A single credit to AccountableAdvance for the whole total is added last. In the example it
// credits 500, giving three lines that balance.
JournalEntryLineDraft credit=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve("AccountableAdvance").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Advance cleared by expense report"};AccountablePostingPolicy.AddDim(credit,"Employee",p.DimensionValueStableUid);j.Lines.Add(credit);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Records expenses the person paid from their own money. It uses the same ExpenseRole: parsing
    /// as the expense report, but the credit builds AccountablePayable instead of reducing an
    /// advance.
    /// </summary>
    public sealed class AccountableReimbursableExpenseV1PostingRuleHandler:IPostingRuleHandler { public const string Key="AccountableReimbursableExpenseV1"; public string HandlerKey{get{return Key;}} public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(c==null||d==null||d.DocumentType!="AccountableReimbursableExpense"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Reimbursable expense requires positive Draft.");AccountingDocumentComponentDraft p=AccountablePostingPolicy.One(d,"AccountablePerson");AccountablePostingPolicy.Person(p,d.TotalMinor);
// Header and running sum are set up as in the expense report handler.
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};long sum=0;
// Each ExpenseRole: component becomes an Employee-tagged debit on its known role, with amounts
// summed under checked addition.
foreach(AccountingDocumentComponentDraft x in d.Components){if(x.ComponentCode.StartsWith("ExpenseRole:",StringComparison.Ordinal)){string role=AccountRoleCatalog.DemandKnown(x.ComponentCode.Substring("ExpenseRole:".Length));sum=checked(sum+x.AmountMinor);JournalEntryLineDraft l=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve(role).AccountId,DebitMinor=x.AmountMinor,CurrencyCode=d.CurrencyCode,Memo="Employee-funded expense: "+role};AccountablePostingPolicy.AddDim(l,"Employee",p.DimensionValueStableUid);j.Lines.Add(l);}}
// A mismatch between the role total and the document total throws before any credit line exists.
if(sum!=d.TotalMinor)throw new InvalidOperationException("Expense-role total must equal reimbursable total.");
// Crediting AccountablePayable records what is owed to the person. The reimbursement payment
// handler later debits this same role.
JournalEntryLineDraft credit=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve("AccountablePayable").AccountId,CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Amount payable to accountable person"};AccountablePostingPolicy.AddDim(credit,"Employee",p.DimensionValueStableUid);j.Lines.Add(credit);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Pays out an amount recorded as payable. It demands one AccountablePerson and one Funding
    /// component, each equal to the total.
    /// </summary>
    public sealed class AccountableReimbursementPaymentV1PostingRuleHandler:IPostingRuleHandler { public const string Key="AccountableReimbursementPaymentV1"; public string HandlerKey{get{return Key;}} public JournalEntryDraft Build(PostingBuildContext c,AccountingDocumentSnapshot d){if(c==null||d==null||d.DocumentType!="AccountableReimbursementPayment"||d.Status!="Draft"||d.TotalMinor<=0)throw new InvalidOperationException("Reimbursement payment requires positive Draft.");AccountingDocumentComponentDraft p=AccountablePostingPolicy.One(d,"AccountablePerson"),f=AccountablePostingPolicy.One(d,"Funding");AccountablePostingPolicy.Person(p,d.TotalMinor);if(f.AmountMinor!=d.TotalMinor)throw new InvalidOperationException("Funding amount must equal total.");
JournalEntryDraft j=new JournalEntryDraft{AccountingDocumentId=d.Id,OrganizationId=d.OrganizationId,EntryDateLocal=d.AccountingDateLocal};
// Debiting AccountablePayable for the total reduces what the reimbursable-expense handler credited
// for this employee.
JournalEntryLineDraft debit=new JournalEntryLineDraft{AccountId=c.Accounts.Resolve("AccountablePayable").AccountId,DebitMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Reimbursement payable cleared"};AccountablePostingPolicy.AddDim(debit,"Employee",p.DimensionValueStableUid);
// The credit goes to RetailCash or BankCurrent, depending on the funding dimension type.
JournalEntryLineDraft credit=new JournalEntryLineDraft{AccountId=AccountablePostingPolicy.FundingAccount(c,f),CreditMinor=d.TotalMinor,CurrencyCode=d.CurrencyCode,Memo="Reimbursement paid"};AccountablePostingPolicy.AddDim(credit,f.DimensionTypeCode,f.DimensionValueStableUid);
j.Lines.Add(debit);j.Lines.Add(credit);AccountingInvariantPolicy.DemandBalanced(j.Lines);return j;} }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Same reuse as the return projection: the issue builder creates and validates the draft, then
    /// DocumentType is set to AccountableReimbursementPayment.
    /// </summary>
    public static class AccountableReimbursementPaymentProjection { public static AccountingDocumentDraft Build(long o,DateTime date,long amount,string personUid,string fundingType,string fundingUid,string memo){AccountingDocumentDraft d=AccountableAdvanceIssueProjection.Build(o,date,amount,personUid,fundingType,fundingUid,memo);d.DocumentType="AccountableReimbursementPayment";return d;} }
}
namespace NorvaFen.Accounting.Core
{
    public sealed class AccountableReadinessItem{public string Code{get;set;}public bool Passed{get;set;}public string Message{get;set;}}
    /// <summary>
    /// Ready is false if any item failed, and also when there are no items. An empty report is not
    /// ready.
    /// </summary>
    public sealed class AccountableReadinessReport{public List<AccountableReadinessItem> Items{get;}=new List<AccountableReadinessItem>();public bool Ready{get{foreach(AccountableReadinessItem i in Items)if(!i.Passed)return false;return Items.Count>0;}}}
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Outcome of one allocation: the amounts still unallocated on the source document and on the
    /// settling document.
    /// </summary>
    public sealed class AccountableSettlementAllocationResult{public long AllocationId{get;set;}public long SourceRemainingMinor{get;set;}public long SettlementRemainingMinor{get;set;}}
    /// <summary>
    /// Kind depends on the order of source then target. Advance issue with expense report gives
    /// AdvanceExpense, and advance issue with advance return gives AdvanceReturn. Reimbursable
    /// expense with reimbursement payment gives PayableReimbursement. Any other pair, including a
    /// swapped one, throws.
    /// </summary>
    public static class AccountableSettlementPolicy{ public static string Kind(string source,string target){ if(source=="AccountableAdvanceIssue"&&target=="AccountableExpenseReport")return "AdvanceExpense"; if(source=="AccountableAdvanceIssue"&&target=="AccountableAdvanceReturn")return "AdvanceReturn"; if(source=="AccountableReimbursableExpense"&&target=="AccountableReimbursementPayment")return "PayableReimbursement"; throw new InvalidOperationException("Unsupported accountable settlement pair.");}}
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Per-person summary: outstanding advance and payable amounts in minor units, counts of open
    /// and unallocated items, and an overdue-advance flag.
    /// </summary>
    public sealed class AccountableWorkbenchRow{public long PersonId{get;set;}public string Code{get;set;}public string Name{get;set;}public bool Active{get;set;}public long AdvanceOutstandingMinor{get;set;}public long PayableOutstandingMinor{get;set;}public int OpenAdvanceCount{get;set;}public int OpenPayableCount{get;set;}public int UnallocatedSettlementCount{get;set;}public bool HasOverdueAdvance{get;set;}}
    public sealed class AccountableWorkbenchSnapshot{public DateTime AsOfLocal{get;set;}public List<AccountableWorkbenchRow> Rows{get;}=new List<AccountableWorkbenchRow>();}
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// The four user role codes, separate from the account role names in AccountRoleCatalog.
    /// </summary>
    public static class AccountingRoleCodes
    {
        public const string Administrator = "Administrator";
        public const string Accountant = "Accountant";
        public const string Approver = "Approver";
        public const string Auditor = "Auditor";
        /// <summary>
        /// All lists the four codes in declaration order.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All = new[]{Administrator,Accountant,Approver,Auditor};
        /// <summary>
        /// Returns a fixed display string for each of the four codes. Any other code comes back
        /// unchanged, and null becomes an empty string.
        /// </summary>
        public static string DisplayName(string roleCode)
        {
            switch (roleCode)
            {
                case Administrator: return "Адміністратор";
                case Accountant: return "Бухгалтер";
                case Approver: return "Погоджувач";
                case Auditor: return "Аудитор";
                default: return roleCode ?? string.Empty;
            }
        }
    }
    public static class AccountingRolePermissionPolicy
    {
        /// <summary>
        /// Role checks use ordinal comparison, and permission checks use == on strings, which is
        /// also case-sensitive. Accountant and Approver each get six permissions and share View,
        /// PostDocument and ExportEvidence.
        /// </summary>
        public static bool Grants(string roleCode, string permissionCode)
        {
            // Administrator is checked first and returns true whatever the permission code,
            // including codes not listed below.
            if (string.Equals(roleCode, AccountingRoleCodes.Administrator, System.StringComparison.Ordinal)) return true;
            // Accountant may create, submit, post and cancel, but not approve, reverse or close a
            // period.
            if (string.Equals(roleCode, AccountingRoleCodes.Accountant, System.StringComparison.Ordinal))
                return permissionCode == "View" || permissionCode == "CreateDocument" || permissionCode == "SubmitDocument" || permissionCode == "PostDocument" || permissionCode == "CancelDocument" || permissionCode == "ExportEvidence";
            // Approver may approve, post, reverse and close periods, but not create, submit or
            // cancel.
            if (string.Equals(roleCode, AccountingRoleCodes.Approver, System.StringComparison.Ordinal))
                return permissionCode == "View" || permissionCode == "ApproveDocument" || permissionCode == "PostDocument" || permissionCode == "ReverseDocument" || permissionCode == "ClosePeriod" || permissionCode == "ExportEvidence";
            // Auditor gets only View and ExportEvidence. A null or unrecognized role reaches this
            // line and returns false.
            return string.Equals(roleCode, AccountingRoleCodes.Auditor, System.StringComparison.Ordinal) && (permissionCode == "View" || permissionCode == "ExportEvidence");
        }
    }
    public sealed class AccountingUserSession
    {
        public long UserId { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public bool IsBootstrapAdministrator { get; set; }
    }
    /// <summary>
    /// Stored user record with lockout data. LockedUntilUtc and LastLoginUtc are nullable.
    /// </summary>
    public sealed class AccountingUserRow
    {
        public long Id { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }
        public bool IsBootstrapAdministrator { get; set; }
        public int FailedLoginCount { get; set; }
        public System.Nullable<System.DateTime> LockedUntilUtc { get; set; }
        public System.Nullable<System.DateTime> LastLoginUtc { get; set; }
        public System.DateTime CreatedAtUtc { get; set; }
    }
    public sealed class AccountingOrganizationUserRoleRow
    {
        public long UserId { get; set; }
        public string Login { get; set; }
        public string DisplayName { get; set; }
        public string RoleCode { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime AssignedAtUtc { get; set; }
    }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Per-organization approval settings: an on switch, a threshold in minor units, which sources
    /// (manual, import, RequireNorvafen) need approval, and whether a submitter may approve their
    /// own document.
    /// </summary>
    public sealed class AccountingDocumentApprovalPolicy
    {
        public long OrganizationId { get; set; }
        public bool Enabled { get; set; }
        public long ThresholdMinor { get; set; }
        public bool RequireManual { get; set; }
        public bool RequireImport { get; set; }
        public bool RequireNorvafen { get; set; }
        public bool ProhibitSelfApproval { get; set; }
    }
    /// <summary>
    /// Approval view of one document. The request, submitter and decider fields are nullable.
    /// </summary>
    public sealed class AccountingDocumentApprovalStatus
    {
        public long AccountingDocumentId { get; set; }
        public bool ApprovalRequired { get; set; }
        public string State { get; set; }
        public System.Nullable<long> RequestId { get; set; }
        public string SourceSha256 { get; set; }
        public System.Nullable<long> SubmittedByUserId { get; set; }
        public System.Nullable<System.DateTime> SubmittedAtUtc { get; set; }
        public System.Nullable<long> DecidedByUserId { get; set; }
        public System.Nullable<System.DateTime> DecidedAtUtc { get; set; }
        public string Reason { get; set; }
        public bool SourceMatches { get; set; }
    }
    public sealed class AccountingDocumentApprovalEventRow
    {
        public long Id { get; set; }
        public long RequestId { get; set; }
        public string EventKind { get; set; }
        public string Message { get; set; }
        public System.DateTime CreatedAtUtc { get; set; }
        public System.Nullable<long> CreatedByUserId { get; set; }
    }
    public static class AccountingPasswordPolicy
    {
        /// <summary>
        /// Lower bound only. The 200-character upper bound is written inline below.
        /// </summary>
        public const int MinimumLength = 10;
        public static void DemandValid(string password)
        {
            // Length must be 10 to 200 characters inclusive. Null or empty input fails here,
            // before the character scan.
            if (string.IsNullOrEmpty(password) || password.Length < MinimumLength || password.Length > 200) throw new InvalidOperationException("Пароль повинен містити від 10 до 200 символів.");
            bool upper = false, lower = false, digit = false;
            // One pass sets each flag once a matching character appears. char.IsUpper, IsLower and
            // IsDigit use Unicode categories, so non-Latin letters count.
            foreach (char c in password) { upper |= char.IsUpper(c); lower |= char.IsLower(c); digit |= char.IsDigit(c); }
            // All three kinds are required. For example, abcdefgh12 has no uppercase letter and
            // throws.
            if (!upper || !lower || !digit) throw new InvalidOperationException("Пароль повинен містити великі й малі літери та цифру.");
        }
    }
}
namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingAuditTimelineFilter
    {
        public System.Nullable<long> OrganizationId { get; set; }
        public System.Nullable<System.DateTime> FromUtc { get; set; }
        public System.Nullable<System.DateTime> ToUtc { get; set; }
        public string Area { get; set; }
        /// <summary>
        /// Limit defaults to 500 unless the caller sets it.
        /// </summary>
        public int Limit { get; set; } = 500;
    }
    public sealed class AccountingAuditTimelineItem
    {
        public string Area { get; set; }
        public System.DateTime CreatedAtUtc { get; set; }
        public System.Nullable<long> OrganizationId { get; set; }
        public System.Nullable<long> UserId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string ActionCode { get; set; }
        public string Title { get; set; }
        public string ReasonOrMessage { get; set; }
        public string ResultOrState { get; set; }
        public bool HasTechnicalDetails { get; set; }
    }
    public sealed class AccountingAuditTimeline
    {
        public int Total { get; set; }
        public System.Collections.Generic.List<AccountingAuditTimelineItem> Items { get; set; } = new System.Collections.Generic.List<AccountingAuditTimelineItem>();
    }
}
namespace NorvaFen.Accounting.Core
{
    public sealed class AccountingBackupResult
    {
        public System.Nullable<long> HistoryId { get; set; }
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public string Sha256 { get; set; }
        public int MigrationCount { get; set; }
        public bool IntegrityOk { get; set; }
        public string Message { get; set; }
    }
    public sealed class AccountingBackupValidation
    {
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public string Sha256 { get; set; }
        public bool IntegrityOk { get; set; }
        public int ForeignKeyViolationCount { get; set; }
        public int MigrationCount { get; set; }
        public string Message { get; set; }
    }
    public static class AccountingBackupPolicy
    {
        /// <summary>
        /// Trims the input and rejects null, empty or whitespace-only values. The trimmed text is
        /// returned, so "  backups " becomes "backups".
        /// </summary>
        public static string DemandBackupDirectory(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) throw new InvalidOperationException("Backup directory is required.");
            return text;
        }
    }
}
namespace NorvaFen.Accounting.Core
{
    /// <summary>
    /// Whitelist of account role names that posting rules resolve. The expense handlers check each
    /// ExpenseRole: suffix here.
    /// </summary>
    public static class AccountRoleCatalog
    {
        /// <summary>
        /// The ordinal comparer makes membership case-sensitive, so operatingexpense is rejected.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Known=new System.Collections.Generic.HashSet<string>(new[]{"RetailCash","BankCurrent","AcquiringReceivable","RetailInventory","SupplierPayable","CustomerReceivable","RetailRevenue","CostOfGoodsSold","OperatingExpense","OpeningBalance","SupplierPaymentClearing","AcquiringFeeExpense","OtherIncome","OtherExpense","InventoryShortageExpense","InventorySurplusIncome","FixedAssetCapitalInvestment","FixedAssetCost","FixedAssetAccumulatedDepreciation","FixedAssetDepreciationExpense","FixedAssetDisposalGain","FixedAssetDisposalLoss","AccountableAdvance","AccountablePayable","PrepaidExpense","AccruedExpenseLiability","DeferredRevenue","AccruedRevenueReceivable","AccrualExpenseRecognition","AccrualRevenueRecognition","FinancingBorrowingPrincipal","FinancingLoanReceivable","FinancingAccruedInterestPayable","FinancingAccruedInterestReceivable","FinancingInterestExpense","FinancingInterestIncome","PayrollGrossExpense","PayrollEmployeePayable","PayrollEmployeeDeductionLiability","PayrollEmployerContributionExpense","PayrollEmployerContributionLiability","IntercompanyDueFrom","IntercompanyDueTo","ProvisionExpense","ProvisionLiability","ReceivableImpairmentExpense","ReceivableAllowance","InputTaxRecoverable","OutputTaxLiability"},StringComparer.Ordinal);
        /// <summary>
        /// Trims before the lookup, so " RetailCash " is accepted and returned as RetailCash. Null
        /// is treated as empty and throws with an empty name in the message.
        /// </summary>
        public static string DemandKnown(string value){string v=(value??string.Empty).Trim();if(!Known.Contains(v))throw new InvalidOperationException("Unknown Accounting account role: "+v+".");return v;}
        /// <summary>
        /// Returns the set itself, so enumeration follows HashSet order rather than the listing
        /// order above.
        /// </summary>
        public static IEnumerable<string> All(){return Known;}
    }
}
