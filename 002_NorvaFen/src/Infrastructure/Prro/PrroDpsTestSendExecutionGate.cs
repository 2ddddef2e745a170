/*
 * Decides whether one durable signed submission may go to the DPS TEST send, and returns the
 * answer as a plan object instead of throwing. Assess first fills the plan's diagnostic fields
 * from whichever inputs are non-null. It then runs a fixed sequence of checks, and the first
 * failing check sets Reason through Block and returns. Only when every check passes does it choose
 * CheckType from the document type, run the matching shift gate, and set CanExecute.
 */
using System;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Result of Assess. A blocked plan still carries the identity, endpoint, provider and flag
    /// fields, so callers can show why a send was refused. CheckType stays 0 and ShiftGatePassed
    /// stays false unless the document-type step is reached.
    /// </summary>
    public sealed class PrroDpsTestSendExecutionPlan
    {
        public bool CanExecute { get; set; }
        public string Reason { get; set; }
        public long FiscalJobId { get; set; }
        public long FiscalProfileId { get; set; }
        public int LocalNumber { get; set; }
        public int CheckType { get; set; }
        public string EndpointDisplay { get; set; }
        public string DateTimeProviderId { get; set; }
        public bool TransportCompiledEnabled { get; set; }
        public bool AdapterEnabled { get; set; }
        public bool DateTimeConfigured { get; set; }
        public bool ShiftGatePassed { get; set; }
    }

    public static class PrroDpsTestSendExecutionGate
    {
        /// <summary>
        /// Checks run in this order: permission, submission presence, identity, state, attempt
        /// count, hashes, local number, adapter, endpoint, transport flags, date provider, then
        /// document type with its shift gate. The earliest failure decides Reason, so a null
        /// submission with no permission reports the permission message.
        /// </summary>
        public static PrroDpsTestSendExecutionPlan Assess(bool hasManagePermission, PrroNativeSubmissionSnapshot submission, PrroNativeShiftSnapshot shift, DateTime utcNow, IPrroDpsTestSendAdapter adapter, IPrroDpsDateTimeWireProvider dateTimeProvider)
        {
            // Filled before any check so blocked results still report what was known. A missing
            // submission yields ids 0 and LocalNumber -1.
            PrroDpsTestSendExecutionPlan plan = new PrroDpsTestSendExecutionPlan
            {
                FiscalJobId = submission == null ? 0L : submission.FiscalJobId,
                FiscalProfileId = submission == null ? 0L : submission.FiscalProfileId,
                LocalNumber = submission == null ? -1 : submission.LocalNumber,
                EndpointDisplay = adapter == null ? null : adapter.EndpointDisplay,
                DateTimeProviderId = dateTimeProvider == null ? null : dateTimeProvider.ProviderId,
                TransportCompiledEnabled = PrroDpsTestSendContract.TransportCompiledEnabled,
                AdapterEnabled = adapter != null && adapter.IsTransportEnabled,
                DateTimeConfigured = dateTimeProvider != null && dateTimeProvider.IsConfigured
            };
            if (!hasManagePermission) return Block(plan, "prro.manage is required for any real TEST send.");
            if (submission == null) return Block(plan, "Durable Native PRRO submission is missing.");
            // All four durable ids must be positive; any zero or negative id blocks.
            if (submission.FiscalJobId <= 0L || submission.FiscalProfileId <= 0L || submission.StoreId <= 0L || submission.SourceId <= 0L) return Block(plan, "Submission durable identity is incomplete.");
            if (!string.Equals(submission.State, "Signed", StringComparison.Ordinal)) return Block(plan, "Only Signed submission may enter TEST send execution; current state=" + submission.State + ".");
            // Any earlier send attempt blocks, even when the state is still Signed.
            if (submission.SendAttemptCount != 0) return Block(plan, "Signed submission already has a send attempt count; hidden retransmission is blocked.");
            if (!PrroTransportHandoffPolicy.IsSha256(submission.XmlSha256) || !PrroTransportHandoffPolicy.IsSha256(submission.SignedContainerSha256)) return Block(plan, "Submission immutable XML/signed-container hashes are incomplete.");
            // Local number 0 is allowed, but int.MaxValue is refused; the XML factory uses that
            // value for ping documents.
            if (submission.LocalNumber < 0 || submission.LocalNumber == int.MaxValue) return Block(plan, "Submission local number is invalid/reserved.");
            if (adapter == null || !adapter.IsConfigured) return Block(plan, "DPS TEST send adapter is not configured.");
            // The endpoint must match the exact TEST authority before the enable flags are looked
            // at.
            if (!PrroDpsTestSendContract.IsExactTestEndpoint(adapter.EndpointDisplay)) return Block(plan, "Adapter endpoint is not the exact DPS TEST authority.");
            // Both the contract's compile-time flag and the adapter's own flag must be true; the
            // contract supplies the reason text.
            if (!PrroDpsTestSendContract.TransportCompiledEnabled || !adapter.IsTransportEnabled) return Block(plan, PrroDpsTestSendContract.DisabledReason);
            if (dateTimeProvider == null || !dateTimeProvider.IsConfigured) return Block(plan, dateTimeProvider == null ? "DPS date_time wire provider is missing." : dateTimeProvider.ConfigurationMessage);

            // Document type 0 is a receipt: check type 1, gated by the receipt shift rule at
            // utcNow.
            if (submission.DocumentTypeCode == 0)
            {
                plan.CheckType = 1;
                PrroNativeShiftGate shiftGate = PrroNativeShiftPolicy.CanPrepareFiscalReceipt(shift, utcNow);
                if (!shiftGate.Allowed) return Block(plan, "Receipt shift gate BLOCKED: " + shiftGate.Reason);
                plan.ShiftGatePassed = true;
            }
            else if (submission.DocumentTypeCode == 108 && submission.LocalNumber == 0)
            {
                plan.CheckType = 3;
                PrroNativeShiftGate shiftGate = PrroNativeShiftPolicy.CanPrepareOpen(shift);
                if (!shiftGate.Allowed) return Block(plan, "Open-shift gate BLOCKED: " + shiftGate.Reason);
                plan.ShiftGatePassed = true;
            }
            else return Block(plan, "Document type is not enabled for TEST send in v0.43. Only receipt DOCTYPE=0 and opening service DOCTYPE=108/local=0 are prepared.");

            // This is the only place CanExecute becomes true.
            plan.CanExecute = true;
            plan.Reason = "All TEST-send execution gates PASS. This state is unreachable in stock v0.43 because the compile transport gate is false.";
            return plan;
        }
        /// <summary>
        /// Returns the same plan instance, so the fields filled earlier survive. A null reason
        /// becomes "Blocked.".
        /// </summary>
        private static PrroDpsTestSendExecutionPlan Block(PrroDpsTestSendExecutionPlan plan, string reason) { plan.CanExecute = false; plan.Reason = reason ?? "Blocked."; return plan; }
    }
}
