/*
 * Turns a manual cash-in or cash-out event into an accounting draft, but only when the caller
 * supplies the matching income or expense classification. Project checks the envelope identity and
 * the payload first. It refuses movement types already posted through their own events, as well as
 * Corrections. It then builds a draft with one cash payment line on the source register and runs
 * core validation before returning.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenManualCashClassificationService
    {
        public AccountingDocumentDraft Project(IntegrationEventEnvelope envelope,
            NorvafenCashMovementPostedPayload payload,long organizationId,
            string explicitClassification,long? counterpartyId)
        {
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            if(payload==null)throw new ArgumentNullException("payload");
            if(envelope.SourceSystem!="NorvaFen"||envelope.EventType!=
                "CASH_MOVEMENT_POSTED"||envelope.SourceEntityType!="CashMovement"||
                envelope.SourceEntityId!=payload.CashMovementId.ToString()||
                string.IsNullOrWhiteSpace(envelope.OrganizationExternalKey))
                throw new InvalidOperationException("Integration envelope does not match cash-movement identity.");
            // A zero amount is rejected. The sign matters only until the absolute value is taken
            // below.
            if(payload.CashMovementId<=0||payload.CashRegisterId<=0||
                payload.DocumentLocalTime==DateTime.MinValue||
                payload.DocumentLocalTime.Kind==DateTimeKind.Utc||
                payload.SignedAmountMinor==0)
                throw new InvalidOperationException("NorvaFen CashMovement snapshot is incomplete.");
            // Sale, Return and DebtPayment are refused so that the same cash is not posted once
            // from its business event and again from here.
            if(NorvafenCashMovementAccountingPolicy
                .IsAlreadyRepresentedByPrimaryBusinessEvent(payload.MovementType))
                throw new InvalidOperationException("Cash movement type "+
                    payload.MovementType+
                    " is already represented by a primary business event and must not be posted twice.");
            if(payload.MovementType=="Correction")
                throw new InvalidOperationException("Cash Correction requires explicit ManualOperation review, not automatic income/expense classification.");

            // A null classification becomes empty, so it fails the exact match required for CashIn
            // and CashOut.
            string type=(explicitClassification??string.Empty).Trim();
            // Classification is matched exactly after trimming: CashIn needs OtherIncome and
            // CashOut needs OtherExpense. Other movement types are not checked here, so the
            // caller's trimmed text becomes the document type.
            if(payload.MovementType=="CashIn"&&type!="OtherIncome")
                throw new InvalidOperationException("CashIn requires explicit OtherIncome classification in v0.15.");
            if(payload.MovementType=="CashOut"&&type!="OtherExpense")
                throw new InvalidOperationException("CashOut requires explicit OtherExpense classification in v0.15.");
            // The total is the absolute amount, so -2500 gives 2500. Checked negation makes
            // long.MinValue throw OverflowException instead of staying negative.
            long amount=payload.SignedAmountMinor<0?checked(-payload.SignedAmountMinor):payload.SignedAmountMinor;
            var draft=new AccountingDocumentDraft{OrganizationId=organizationId,
                DocumentType=type,
                DocumentDateLocal=DateTime.SpecifyKind(payload.DocumentLocalTime,DateTimeKind.Unspecified),
                AccountingDateLocal=DateTime.SpecifyKind(payload.DocumentLocalTime,DateTimeKind.Unspecified),
                CurrencyCode="UAH",TotalMinor=amount,CounterpartyId=counterpartyId,
                SourceKind="NorvaFen",Memo=payload.Comment};
            // The single cash payment carries the whole amount on the source register's dimension,
            // so the payment and the total agree.
            draft.Payments.Add(new AccountingDocumentPaymentDraft{PaymentType="Cash",
                AmountMinor=amount,DimensionTypeCode="CashAccount",
                DimensionValueStableUid=NorvafenAnalyticStableUidPolicy.Build(
                    envelope.SourceInstallationId,"CashRegister",payload.CashRegisterId),
                Memo=payload.Comment});
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }
    }
    }
