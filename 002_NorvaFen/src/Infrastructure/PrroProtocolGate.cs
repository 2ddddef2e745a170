/*
 * Decides, for each fiscal profile of a store, how far native PRRO sale and return execution may
 * go, and enforces that before execution. PrroProtocolActivationPolicy grades a profile row
 * against a contract snapshot into one of five states: NeedsReview, Blocked, DiagnosticsReady,
 * ActivationReady or ExecutionReady. It writes the state and reason onto the row itself.
 * PrroProtocolActivationService refreshes the chain projection, evaluates and saves every profile
 * with the contract fingerprint, and lets callers demand ExecutionReady.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public static class PrroProtocolActivationPolicy
    {
        /// <summary>
        /// Works in tiers and stops at the first tier that fails, so a row with both a review issue
        /// and a disabled profile reports only the review issue.
        /// </summary>
        public static void Evaluate(PrroProtocolActivationProfileRow row, PrroProtocolContractSnapshot contract)
        {
            if (row == null) throw new ArgumentNullException("row");
            if (contract == null) throw new ArgumentNullException("contract");
            var blockers = new List<string>();

            if (row.ShiftNeedsReview || row.ChainNeedsReview || row.AttentionFiscalJobs > 0)
            {
                if (row.ShiftNeedsReview) blockers.Add("Локальний стан зміни = NeedsReview.");
                if (row.ChainNeedsReview) blockers.Add("Hash-chain anchor = NeedsReview.");
                if (row.AttentionFiscalJobs > 0) blockers.Add("Є Sending/Error/NeedsReview fiscal jobs: " + row.AttentionFiscalJobs + ".");
                row.State = "NeedsReview";
                row.BlockReason = string.Join(" ", blockers.ToArray());
                return;
            }

            if (!row.ProfileEnabled) blockers.Add("Fiscal profile вимкнений.");
            if (!row.LegalEntityActive) blockers.Add("Суб'єкт господарювання неактивний.");
            if (string.IsNullOrWhiteSpace(row.FiscalNumber)) blockers.Add("Не задано fiscal_number ПРРО.");
            if (!contract.TestOnlyBoundaryVerified) blockers.Add("TEST-only transport boundary не підтверджений marker-контрактом.");
            if (!contract.RuntimeConfigured) blockers.Add("DPS TEST runtime не налаштований.");
            if (!contract.SignerConfigured) blockers.Add("KEP signer не готовий або не має PublicKeyId.");
            if (contract.ProductionExecutionEnabled) blockers.Add("Production execution policy не може бути активний у TEST-контурі.");
            // Any configuration blocker ends evaluation here with Blocked, and the reason lists
            // every blocker found in this tier.
            if (blockers.Count > 0)
            {
                row.State = "Blocked";
                row.BlockReason = string.Join(" ", blockers.ToArray());
                return;
            }

            if (!contract.XmlEmitterVerified) blockers.Add("Sale/Return XML emitter не верифіковано.");
            if (!contract.RegularLocalNumberRuleVerified) blockers.Add("Правило Check.local_number для Sale/Return не верифіковано.");
            if (!contract.ProtocolRevisionMatches) blockers.Add("Protocol revision компонентів не збігається з " + contract.RequiredProtocolRevision + ".");
            if (!row.ShiftIsOpen) blockers.Add("Native ПРРО зміна не відкрита.");
            if (!row.ChainTrusted) blockers.Add("Немає trusted previous-XML anchor.");
            // This reason line is added only when pending jobs exist.
            if (row.PendingFiscalJobs > 0 && row.UnreadyPendingEnvelopes > 0) blockers.Add("Pending fiscal jobs без Ready envelope: " + row.UnreadyPendingEnvelopes + ".");

            // The DiagnosticsReady choice depends on component readiness, shift, chain and unready
            // envelopes; the blockers gathered above supply only the reason text.
            if (!contract.ProtocolComponentsReady || !row.ShiftIsOpen || !row.ChainTrusted || row.UnreadyPendingEnvelopes > 0)
            {
                row.State = "DiagnosticsReady";
                row.BlockReason = string.Join(" ", blockers.ToArray());
                return;
            }

            // With all prerequisites met, a remote executor that is not wired caps the profile at
            // ActivationReady.
            if (!contract.RemoteSaleReturnExecutionWired)
            {
                row.State = "ActivationReady";
                row.BlockReason = "Усі protocol/runtime/profile prerequisites готові, але remote Sale/Return executor у цій версії навмисно не підключений.";
                return;
            }

            row.State = "ExecutionReady";
            row.BlockReason = row.PendingFiscalJobs == 0 ? "Execution gate готовий; Pending fiscal jobs наразі немає." : "Execution gate готовий; Ready envelopes: " + row.ReadyEnvelopes + ".";
        }

        /// <summary>
        /// Returns false for a null row and for any state other than exactly ExecutionReady.
        /// </summary>
        public static bool CanExecuteSaleReturn(PrroProtocolActivationProfileRow row)
        {
            return row != null && string.Equals(row.State, "ExecutionReady", StringComparison.Ordinal);
        }
    }

    public sealed class PrroProtocolActivationService
    {
        private readonly PrroProtocolActivationRepository _repo = new PrroProtocolActivationRepository();
        private readonly PrroFiscalChainService _chain = new PrroFiscalChainService();

        public PrroProtocolActivationSnapshot GetSnapshot(long storeId)
        {
            if (storeId <= 0) throw new ArgumentOutOfRangeException("storeId");
            // The chain projection is refreshed before the profile rows are read, so evaluation
            // works on rows read after the refresh.
            _chain.RefreshProjection(storeId);
            var contract = PrroProtocolContractRegistry.GetSnapshot();
            var rows = _repo.GetProfiles(storeId);
            foreach (var row in rows)
            {
                PrroProtocolActivationPolicy.Evaluate(row, contract);
                // Every call re-evaluates each row and persists it with the current contract
                // fingerprint, so GetSnapshot writes as well as reads.
                _repo.SaveProjection(row, contract.ContractFingerprint);
            }
            return new PrroProtocolActivationSnapshot { StoreId = storeId, Contract = contract, Profiles = rows };
        }

        public PrroProtocolActivationProfileRow GetProfile(long storeId, long profileId)
        {
            var snapshot = GetSnapshot(storeId);
            // Recomputes the whole store snapshot to get one row; SingleOrDefault returns null
            // when no row matches and throws when two rows share the profile id.
            return snapshot.Profiles.SingleOrDefault(x => x.FiscalProfileId == profileId);
        }

        public void DemandSaleReturnExecutionAllowed(long storeId, long profileId)
        {
            // Throws for an unknown profile or for any state other than ExecutionReady, and passes
            // the row's BlockReason into the message.
            var row = GetProfile(storeId, profileId);
            if (row == null) throw new InvalidOperationException("Native ПРРО profile не знайдено в Activation Gate.");
            if (!PrroProtocolActivationPolicy.CanExecuteSaleReturn(row))
                throw new InvalidOperationException("Native Sale/Return execution заблоковано Activation Gate: " + row.BlockReason);
        }

        public List<PrroProtocolActivationEvent> GetRecentEvents(long storeId, int limit = 50)
        {
            return _repo.GetRecentEvents(storeId, limit);
        }
    }
}
