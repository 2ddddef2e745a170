/*
 * Assembles a read-only inspection view of one fiscal job in a payment/fiscal saga. Runtime job
 * fields come from the inspector repository. Payload fields, items and payments come from the
 * stored fiscal snapshot, if one exists. A list of issues is then built from policy validation
 * plus any recorded payload or preparation errors. The method only reads data and never modifies
 * the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroFiscalInspectorService
    {
        private readonly PrroFiscalInspectorRepository _repository = new PrroFiscalInspectorRepository();
        private readonly PrroFiscalDataRepository _fiscalData = new PrroFiscalDataRepository();
        /// <summary>
        /// Rejects zero and negative ids before querying, so callers get an argument exception
        /// rather than an empty list for an impossible saga.
        /// </summary>
        public List<PrroFiscalInspectorJobRow> GetJobs(long sagaId)
        {
            if (sagaId <= 0) throw new ArgumentOutOfRangeException(nameof(sagaId));
            return _repository.GetFiscalJobs(sagaId);
        }
        /// <summary>
        /// Runtime fields are filled first because the issue checks at the end read
        /// document.JobStatus and document.PreparationLastError from them.
        /// </summary>
        public PrroFiscalInspectorDocument GetDocument(long sagaId, long fiscalJobId)
        {
            var document = new PrroFiscalInspectorDocument();
            _repository.FillRuntime(sagaId, fiscalJobId, document);
            // A job that was never prepared has no snapshot, so every payload field, Items and
            // Payments keep their defaults and validation receives null.
            var snapshot = _fiscalData.GetSnapshotForJob(fiscalJobId);
            // The hash is recomputed from the loaded snapshot and kept next to the stored
            // CanonicalSha256, so the two can be compared. Lines with no excise marks show a dash
            // instead of an empty string.
            if (snapshot != null) { document.SnapshotId = snapshot.Id; document.PayloadStatus = snapshot.Status; document.TotalAmount = snapshot.TotalAmount; document.CanonicalSha256 = snapshot.CanonicalSha256; document.ProtocolRevision = snapshot.ProtocolRevision; document.XmlSchemaStatus = snapshot.XmlSchemaStatus; document.PayloadLastError = snapshot.LastError; document.PayloadUpdatedAt = snapshot.UpdatedAt; document.RecomputedSha256 = PrroFiscalDocumentPolicy.BuildCanonicalSha256(snapshot); document.Items = snapshot.Items.Select(x => new PrroFiscalInspectorItemRow { Ordinal=x.Ordinal, SourceLineId=x.SourceLineId, OriginalSaleLineId=x.OriginalSaleLineId, ProductName=x.ProductName, ProductBarcode=x.ProductBarcode, UnitName=x.UnitName, Quantity=x.Quantity, UnitPrice=x.UnitPrice, DiscountAmount=x.DiscountAmount, LineTotal=x.LineTotal, TaxGroupCode=x.TaxGroupCode, ProtocolGroupCode=x.ProtocolGroupCode, Uktzed=x.Uktzed, MarksDisplay=x.ExciseMarks==null||x.ExciseMarks.Count==0?"—":string.Join(", ", x.ExciseMarks) }).ToList(); document.Payments = snapshot.Payments.Select(x => new PrroFiscalInspectorPaymentRow { Ordinal=x.Ordinal, PaymentType=x.PaymentType, Amount=x.Amount, ProtocolCode=x.ProtocolCode, ProtocolName=x.ProtocolName, ProtocolMappingVerified=x.ProtocolMappingVerified }).ToList(); }
            // Stored error texts are appended as extra issues after policy validation, so they
            // appear even when the structured checks pass.
            document.Issues = Infrastructure.Prro.PrroFiscalInspectorPolicy.Validate(snapshot, document.RecomputedSha256, document.JobStatus); if (!string.IsNullOrWhiteSpace(document.PayloadLastError)) document.Issues.Add(Infrastructure.Prro.PrroFiscalInspectorPolicy.Error("PAYLOAD_LAST_ERROR", document.PayloadLastError)); if (!string.IsNullOrWhiteSpace(document.PreparationLastError)) document.Issues.Add(Infrastructure.Prro.PrroFiscalInspectorPolicy.Error("PREPARATION_LAST_ERROR", document.PreparationLastError));
            return document;
        }
    }
}
