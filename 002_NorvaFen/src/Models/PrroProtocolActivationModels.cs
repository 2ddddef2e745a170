/*
 * Describes whether fiscal protocol execution can be switched on for a store. A contract snapshot
 * holds the readiness of shared components (runtime, TEST-only boundary, signer, XML emitter,
 * local number rule, transport executor) and folds them into stepped readiness levels. Each
 * profile row holds one fiscal profile's shift, chain trust, queue counts and stored State, and
 * the activation snapshot counts profiles per State. Activation events record one profile moving
 * from one State to another along with a contract fingerprint. All readiness here is computed from
 * stored flags and strings; nothing changes state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models
{
    public sealed class PrroProtocolContractSnapshot
    {
        public string RequiredProtocolRevision { get; set; }
        public bool RuntimeConfigured { get; set; }
        public string RuntimeTypeId { get; set; }
        public string RuntimeMessage { get; set; }
        public bool TestOnlyBoundaryVerified { get; set; }
        public string EndpointDisplay { get; set; }
        public bool SignerConfigured { get; set; }
        public string SignerPublicKeyId { get; set; }
        public bool XmlEmitterVerified { get; set; }
        public string XmlEmitterId { get; set; }
        public string XmlEmitterProtocolRevision { get; set; }
        public string XmlEmitterMessage { get; set; }
        public bool RegularLocalNumberRuleVerified { get; set; }
        public string LocalNumberProtocolRevision { get; set; }
        public string LocalNumberRuleId { get; set; }
        public string LocalNumberRuleMessage { get; set; }
        public bool TransportExecutorConfigured { get; set; }
        public bool TransportExecutorTestOnlyVerified { get; set; }
        public string TransportExecutorId { get; set; }
        public string TransportExecutorEndpoint { get; set; }
        public string TransportExecutorMessage { get; set; }
        public bool RemoteSaleReturnExecutionWired { get; set; }
        public bool ProductionExecutionEnabled { get; set; }
        public string ContractFingerprint { get; set; }

        /// <summary>
        /// The XML emitter and the local number rule must both name exactly the required revision,
        /// compared ordinally. If all three are null they still match, because string.Equals treats
        /// two nulls as equal.
        /// </summary>
        public bool ProtocolRevisionMatches => string.Equals(RequiredProtocolRevision, XmlEmitterProtocolRevision, StringComparison.Ordinal) &&
            string.Equals(RequiredProtocolRevision, LocalNumberProtocolRevision, StringComparison.Ordinal);
        /// <summary>
        /// The levels build on each other. Diagnostics needs the runtime, the verified boundary and
        /// the signer; protocol needs the emitter, the number rule and matching revisions.
        /// </summary>
        public bool DiagnosticsComponentsReady => RuntimeConfigured && TestOnlyBoundaryVerified && SignerConfigured;
        public bool ProtocolComponentsReady => XmlEmitterVerified && RegularLocalNumberRuleVerified && ProtocolRevisionMatches;
        /// <summary>
        /// Activation needs ProductionExecutionEnabled to be false. Turning production on makes
        /// this and ExecutionComponentsReady false even when every component is ready.
        /// </summary>
        public bool ActivationComponentsReady => DiagnosticsComponentsReady && ProtocolComponentsReady && !ProductionExecutionEnabled;
        /// <summary>
        /// Execution adds only the wired Sale/Return executor on top of activation readiness.
        /// TransportExecutorConfigured and TransportExecutorTestOnlyVerified enter none of these
        /// levels.
        /// </summary>
        public bool ExecutionComponentsReady => ActivationComponentsReady && RemoteSaleReturnExecutionWired;
        public string RuntimeDisplay => RuntimeConfigured ? "runtime READY" : "runtime BLOCKED";
        public string EndpointDisplayText => TestOnlyBoundaryVerified ? "TEST-only VERIFIED" : "TEST-only NOT VERIFIED";
        public string SignerDisplay => SignerConfigured ? "KEP READY" : "KEP BLOCKED";
        public string XmlDisplay => XmlEmitterVerified ? "XML VERIFIED" : "XML UNVERIFIED";
        public string NumberingDisplay => RegularLocalNumberRuleVerified ? "local_number VERIFIED" : "local_number UNVERIFIED";
        /// <summary>
        /// Shows the executor id in both states, with "—" when it is null.
        /// </summary>
        public string TransportDisplay => RemoteSaleReturnExecutionWired
            ? "Sale/Return TEST executor WIRED · " + (TransportExecutorId ?? "—")
            : "Sale/Return executor DISABLED · " + (TransportExecutorId ?? "—");
        public string Summary => RuntimeDisplay + " · " + EndpointDisplayText + " · " + SignerDisplay + " · " + XmlDisplay + " · " + NumberingDisplay + " · " + TransportDisplay;
    }

    public sealed class PrroProtocolActivationProfileRow
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string FiscalNumber { get; set; }
        public bool ProfileEnabled { get; set; }
        public bool LegalEntityActive { get; set; }
        public string ShiftStatus { get; set; }
        public string ChainTrustState { get; set; }
        public int PendingFiscalJobs { get; set; }
        public int ReadyEnvelopes { get; set; }
        public int UnreadyPendingEnvelopes { get; set; }
        public int AttentionFiscalJobs { get; set; }
        public string State { get; set; }
        public string BlockReason { get; set; }
        public string ContractFingerprint { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Needs an enabled profile, an active legal entity and a non-blank fiscal number. It
        /// ignores State, shift and chain trust.
        /// </summary>
        public bool IsOperational => ProfileEnabled && LegalEntityActive && !string.IsNullOrWhiteSpace(FiscalNumber);
        public bool ShiftIsOpen => string.Equals(ShiftStatus, "Open", StringComparison.Ordinal);
        public bool ShiftNeedsReview => string.Equals(ShiftStatus, "NeedsReview", StringComparison.Ordinal);
        public bool ChainTrusted => string.Equals(ChainTrustState, "Trusted", StringComparison.Ordinal);
        public bool ChainNeedsReview => string.Equals(ChainTrustState, "NeedsReview", StringComparison.Ordinal);
        /// <summary>
        /// These three read the stored State string by exact ordinal match; nothing here derives
        /// State from the contract's component flags.
        /// </summary>
        public bool IsExecutionReady => string.Equals(State, "ExecutionReady", StringComparison.Ordinal);
        public bool IsActivationReady => string.Equals(State, "ActivationReady", StringComparison.Ordinal);
        public bool NeedsReview => string.Equals(State, "NeedsReview", StringComparison.Ordinal);
        /// <summary>
        /// Runnable needs the ExecutionReady state plus at least one pending job and one ready
        /// envelope. So 5 pending jobs with 0 ready envelopes is not runnable.
        /// </summary>
        public bool HasRunnableQueue => IsExecutionReady && PendingFiscalJobs > 0 && ReadyEnvelopes > 0;
        public string ProfileDisplay => (FiscalProfileName ?? "ПРРО") + " · " + (LegalEntityName ?? "—");
        /// <summary>
        /// Any State other than the four known ones, null included, shows BLOCKED.
        /// </summary>
        public string StateDisplay => State switch
        {
            "DiagnosticsReady" => "DIAGNOSTICS READY",
            "ActivationReady" => "ACTIVATION READY",
            "ExecutionReady" => "EXECUTION READY",
            "NeedsReview" => "NEEDS REVIEW",
            _ => "BLOCKED"
        };
        /// <summary>
        /// A blank or null ShiftStatus displays as Closed.
        /// </summary>
        public string ShiftDisplay => string.IsNullOrWhiteSpace(ShiftStatus) ? "Closed" : ShiftStatus;
        /// <summary>
        /// Only the exact "Trusted" and "NeedsReview" are named; any other value shows Unknown.
        /// </summary>
        public string ChainDisplay => ChainTrusted ? "Trusted" : ChainNeedsReview ? "NeedsReview" : "Unknown";
        public string QueueDisplay => "Pending " + PendingFiscalJobs + " · envelope ready " + ReadyEnvelopes + " · unready " + UnreadyPendingEnvelopes + " · attention " + AttentionFiscalJobs;
    }

    public sealed class PrroProtocolActivationEvent
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string PreviousState { get; set; }
        public string NewState { get; set; }
        public string ContractFingerprint { get; set; }
        public string Details { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class PrroProtocolActivationSnapshot
    {
        public long StoreId { get; set; }
        public PrroProtocolContractSnapshot Contract { get; set; } = new PrroProtocolContractSnapshot();
        public List<PrroProtocolActivationProfileRow> Profiles { get; set; } = new List<PrroProtocolActivationProfileRow>();

        /// <summary>
        /// Each count scans Profiles again on every read.
        /// </summary>
        public int ExecutionReadyProfiles => Profiles.Count(x => x.IsExecutionReady);
        public int ActivationReadyProfiles => Profiles.Count(x => x.IsActivationReady);
        public int ReviewProfiles => Profiles.Count(x => x.NeedsReview);
        /// <summary>
        /// Blocked is what remains after subtracting the execution-ready, activation-ready, review
        /// and DiagnosticsReady profiles, so null and unknown States count as blocked, just as
        /// StateDisplay shows them. For example, 6 profiles with 1, 2, 1 and 1 in those groups
        /// leave 1 blocked.
        /// </summary>
        public int BlockedProfiles => Profiles.Count - ExecutionReadyProfiles - ActivationReadyProfiles - ReviewProfiles - Profiles.Count(x =>
            string.Equals(x.State, "DiagnosticsReady", StringComparison.Ordinal));
        public string Summary => "ПРРО: " + Profiles.Count + " · execution ready: " + ExecutionReadyProfiles + " · activation ready: " + ActivationReadyProfiles + " · review: " + ReviewProfiles + " · fingerprint: " + Short(Contract.ContractFingerprint);
        /// <summary>
        /// Keeps at most the first 12 characters and always appends an ellipsis, so even a
        /// 5-character fingerprint gets one. A blank value gives "—".
        /// </summary>
        private static string Short(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value.Substring(0, Math.Min(12, value.Length)) + "…";
    }
}
