/*
 * Turns a customer debt-payment event into an accounting CustomerPayment draft with a single
 * payment line. Project first checks payload integrity and that the envelope names exactly this
 * debt transaction. It then checks that the payload and the customer's counterparty mapping are
 * complete, and picks the payment's analytic dimension from the payment type. Core draft
 * validation runs last. Every rejection is an exception, so no partly built draft is ever
 * returned.
 */
using System;
using NorvaFen.Accounting.Core;

namespace NorvaFen.Accounting.Integration
{
    public sealed class NorvafenCustomerPaymentProjectionService
    {
        public AccountingDocumentDraft Project(IntegrationEventEnvelope envelope,
            NorvafenCustomerDebtPaymentPostedPayload payload,
            long organizationId,ResolvedNorvafenCounterparty customer,
            string resolvedBankAccountStableUid)
        {
            IntegrationEventHashPolicy.DemandExactPayloadIntegrity(envelope);
            if(payload==null)throw new ArgumentNullException("payload");
            // SourceEntityId must equal the payload id in its default ToString form, so id 4512
            // matches only "4512" and a padded or reformatted id is rejected.
            if(envelope.SourceSystem!="NorvaFen"||envelope.EventType!=
                "CUSTOMER_DEBT_PAYMENT_POSTED"||
                envelope.SourceEntityType!="CustomerDebtTransaction"||
                envelope.SourceEntityId!=payload.DebtTransactionId.ToString()||
                string.IsNullOrWhiteSpace(envelope.OrganizationExternalKey))
                throw new InvalidOperationException("Integration envelope does not match customer debt-payment identity.");
            // DocumentLocalTime must be set and must not have UTC kind because it becomes the
            // local document date. Local and Unspecified kinds pass.
            if(payload.DebtTransactionId<=0||payload.CustomerId<=0||
                payload.AmountMinor<=0||string.IsNullOrWhiteSpace(
                payload.PaymentType)||payload.DocumentLocalTime==DateTime.MinValue||
                payload.DocumentLocalTime.Kind==DateTimeKind.Utc)
                throw new InvalidOperationException("NorvaFen debt-payment durable snapshot is incomplete.");
            if(customer==null||customer.CounterpartyId<=0||
                string.IsNullOrWhiteSpace(customer.CounterpartyStableUid))
                throw new InvalidOperationException("Customer debt payment requires Customer -> Accounting Counterparty mapping.");
            // The trimmed type drives the branch below and is also what gets stored, so " Cash "
            // is treated as Cash.
            string paymentType=payload.PaymentType.Trim();
            // The document and accounting dates are the same local time with its Kind cleared to
            // Unspecified. Currency is fixed to UAH, and the total equals the single payment's
            // amount.
            var draft=new AccountingDocumentDraft{OrganizationId=organizationId,
                DocumentType="CustomerPayment",DocumentDateLocal=DateTime.SpecifyKind(
                payload.DocumentLocalTime,DateTimeKind.Unspecified),
                AccountingDateLocal=DateTime.SpecifyKind(payload.DocumentLocalTime,
                DateTimeKind.Unspecified),CurrencyCode="UAH",TotalMinor=payload.AmountMinor,
                CounterpartyId=customer.CounterpartyId,SourceKind="NorvaFen",Memo=
                payload.Comment};
            var payment=new AccountingDocumentPaymentDraft{PaymentType=paymentType,
                AmountMinor=payload.AmountMinor,Memo=payload.Comment};
            if(paymentType=="Cash")
            {
                if(!payload.CashRegisterId.HasValue||payload.CashRegisterId.Value<=0)
                    throw new InvalidOperationException("Cash debt payment requires source CashRegisterId.");
                payment.DimensionTypeCode="CashAccount";
                // The cash dimension is built from the envelope's installation id, the
                // "CashRegister" kind and the register id, so the same register always maps to the
                // same uid.
                payment.DimensionValueStableUid=NorvafenAnalyticStableUidPolicy.Build(
                    envelope.SourceInstallationId,"CashRegister",
                    payload.CashRegisterId.Value);
            }
            else if(paymentType=="Card"||paymentType=="BankTransfer")
            {
                // Card and bank-transfer payments take their bank account uid from the caller.
                // Without it the projection throws rather than posting.
                if(string.IsNullOrWhiteSpace(resolvedBankAccountStableUid))
                    throw new InvalidOperationException("Non-cash debt payment cannot auto-post until an exact Accounting BankAccount is resolved.");
                payment.DimensionTypeCode="BankAccount";
                payment.DimensionValueStableUid=resolvedBankAccountStableUid.Trim();
            }
            else throw new InvalidOperationException("Unsupported NorvaFen debt-payment type: "+paymentType+".");
            draft.Payments.Add(payment);
            AccountingDocumentPolicy.DemandValidDraft(draft);
            return draft;
        }
    }
}
