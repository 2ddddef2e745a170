/*
 * Builds and stores the fiscal payload snapshot for one fiscal job from its source sale or return
 * document. Each line gets a tax and marking classification: return lines copy it from the
 * original sale's snapshot, and sale lines resolve it from current store product settings.
 * Payments are matched to enabled protocol mappings, a canonical SHA-256 is computed, and policy
 * validation decides between Prepared and Blocked. Freezing and XML building both depend on a
 * snapshot that PrepareJob has already saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Infrastructure
{
    public sealed class PrroFiscalPayloadPreparationService
    {
        private readonly PrroFiscalDataRepository _repository;
        private readonly IPrroSaleReturnXmlEmitter _xmlEmitter;
        /// <summary>
        /// The parameterless constructor wires the default repository and emitter. The internal
        /// constructor lets other implementations be supplied and rejects nulls.
        /// </summary>
        public PrroFiscalPayloadPreparationService() : this(new PrroFiscalDataRepository(), new UnverifiedPrroSaleReturnXmlEmitter()) { }
        internal PrroFiscalPayloadPreparationService(PrroFiscalDataRepository repository, IPrroSaleReturnXmlEmitter xmlEmitter)
        { _repository = repository ?? throw new ArgumentNullException(nameof(repository)); _xmlEmitter = xmlEmitter ?? throw new ArgumentNullException(nameof(xmlEmitter)); }
        public PrroFiscalPreparationResult PrepareJob(long fiscalJobId)
        {
            if (fiscalJobId <= 0) throw new ArgumentOutOfRangeException(nameof(fiscalJobId));
            // Both ToDictionary calls throw on duplicate keys: two enabled mappings whose payment
            // types differ only in letter case, or two tax groups sharing an Id. A null payment
            // type is keyed as an empty string.
            var source=_repository.LoadSourceForJob(fiscalJobId); _repository.EnsurePaymentRows(source.StoreId); var taxGroups=_repository.GetTaxGroups(source.StoreId,true); var groupById=taxGroups.ToDictionary(x=>x.Id); var mappings=_repository.GetPaymentMappings(source.StoreId).Where(x=>x.IsEnabled).ToDictionary(x=>x.PaymentType??string.Empty,StringComparer.OrdinalIgnoreCase);
            // decimal.Round uses banker's rounding, so a total of 10.005 becomes 10.00 and 10.015
            // becomes 10.02.
            var p=new PrroFiscalPayloadSnapshot{FiscalJobId=fiscalJobId,OperationType=source.OperationType,SourceDocumentId=source.SourceDocumentId,FiscalLegId=source.FiscalLegId,FiscalProfileId=source.FiscalProfileId,LegalEntityId=source.LegalEntityId,FiscalNumber=source.FiscalNumber??string.Empty,TotalAmount=decimal.Round(source.TotalAmount,2),ProtocolRevision="SZZD_RRO_2.1.7",XmlSchemaStatus=_xmlEmitter.IsVerified?"Verified":"Unverified"}; var blockers=new List<PrroFiscalPreparationIssue>(); int ordinal=0;
            // Ordinals start at 1, following the order of the source items.
            foreach(var item in source.Items){ordinal++; var row=new PrroFiscalPayloadItem{Ordinal=ordinal,SourceLineId=item.SourceLineId,OriginalSaleLineId=item.OriginalSaleLineId,ProductId=item.ProductId,ProductName=item.ProductName??string.Empty,ProductBarcode=item.ProductBarcode??string.Empty,UnitName=item.UnitName??string.Empty,Quantity=item.Quantity,UnitPrice=item.UnitPrice,DiscountAmount=item.DiscountAmount,LineTotal=item.LineTotal};
                // A return line with no original snapshot is still added unclassified, and a
                // blocker is recorded for it. Its marks are read from the return line, not the
                // original sale.
                if(string.Equals(source.OperationType,"Return",StringComparison.Ordinal)){var original=_repository.GetOriginalSalePayloadItem(item.OriginalSaleLineId); if(original==null) blockers.Add(PrroFiscalDocumentPolicy.Error("RETURN_ORIGINAL_FISCAL_DATA_MISSING","Для повернення позиції «"+row.ProductName+"» не знайдено fiscal snapshot початкового продажу.",row.SourceLineId)); else CopyFiscalClassification(original,row); row.ExciseMarks=_repository.GetSourceMarks("Return",item.SourceLineId);}
                else{var resolved=_repository.ResolveProductSettings(source.StoreId,item.ProductId); var group=resolved.TaxGroup; if(group!=null&&group.IsActive){row.TaxGroupCode=group.Code;row.VatRate=group.VatRate;row.VatMode=group.VatMode;row.ExciseRate=group.ExciseRate;row.ExciseMode=group.ExciseMode;row.ProtocolGroupCode=group.ProtocolGroupCode;row.ProtocolTaxMappingVerified=group.ProtocolMappingVerified;row.Uktzed=resolved.Uktzed;row.RequiresUktzed=group.RequiresUktzed;row.RequiresProductBarcode=group.RequiresProductBarcode;row.RequiresExciseMark=group.RequiresExciseMark;row.MarkingMode=group.RequiresExciseMark?"RequiredPerUnit":resolved.MarkingMode;} else {row.TaxGroupCode=resolved.TaxGroupCode;row.Uktzed=resolved.Uktzed;row.MarkingMode=resolved.MarkingMode;}
                    row.ExciseMarks=_repository.GetSourceMarks("Sale",item.SourceLineId);
                }
                p.Items.Add(row);}
            // The ordinal counter is reset so payments are numbered from 1 on their own.
            ordinal=0;
            // A payment type with no enabled mapping gets a null protocol code and name, and is
            // marked unverified.
            foreach(var pay in source.Payments){ ordinal++; mappings.TryGetValue(pay.PaymentType??string.Empty,out var mapping); p.Payments.Add(new PrroFiscalPayloadPayment{Ordinal=ordinal,PaymentType=pay.PaymentType??string.Empty,Amount=decimal.Round(pay.Amount,2),ProtocolCode=mapping?.ProtocolCode,ProtocolName=mapping?.ProtocolName,ProtocolMappingVerified=mapping!=null&&mapping.ProtocolMappingVerified});}
            // The hash is computed before Status and LastError are set. LastError joins only the
            // first 8 error-level issues, separated by " | ". Non-error issues are returned but do
            // not block.
            p.CanonicalSha256=PrroFiscalDocumentPolicy.BuildCanonicalSha256(p); blockers.AddRange(PrroFiscalDocumentPolicy.Validate(p,taxGroups.ToDictionary(x=>x.Id))); p.Status=blockers.Any(x=>x.IsError)?"Blocked":"Prepared"; p.LastError=string.Join(" | ",blockers.Where(x=>x.IsError).Select(x=>x.Code+": "+x.Message).Take(8));
            // The snapshot returned by SaveSnapshot replaces the local one, so the result reflects
            // what was stored.
            p=_repository.SaveSnapshot(p); return new PrroFiscalPreparationResult{Snapshot=p,Issues=blockers};
        }
        /// <summary>
        /// Freezing re-runs the full preparation first, so a job is frozen only from a freshly
        /// saved snapshot that passed validation.
        /// </summary>
        public void FreezePreparedJob(long fiscalJobId) { var result=PrepareJob(fiscalJobId); if(!result.IsValid) throw new InvalidOperationException("Fiscal payload має блокуючі помилки і не може бути frozen."); _repository.FreezeSnapshot(fiscalJobId); }
        /// <summary>
        /// XML is produced only when the emitter reports itself verified and the stored snapshot
        /// allows emission. Otherwise the method throws, and it also throws if no snapshot exists.
        /// </summary>
        public byte[] BuildVerifiedXml(long fiscalJobId) { var snapshot=_repository.GetSnapshotForJob(fiscalJobId)??throw new InvalidOperationException("Fiscal payload ще не підготовлено."); if(!_xmlEmitter.IsVerified||!snapshot.CanEmitXml) throw new InvalidOperationException("Sale/Return XML execution заблокований: офіційний SZZD RRO emitter ще не верифіковано."); return _xmlEmitter.BuildXml(snapshot); }
        /// <summary>
        /// Classification fields, including the barcode, are overwritten from the original sale
        /// line. Quantities, prices and names stay those of the return line.
        /// </summary>
        private static void CopyFiscalClassification(PrroFiscalPayloadItem original, PrroFiscalPayloadItem target) { target.ProductBarcode=original.ProductBarcode;target.TaxGroupCode=original.TaxGroupCode;target.VatRate=original.VatRate;target.VatMode=original.VatMode;target.ExciseRate=original.ExciseRate;target.ExciseMode=original.ExciseMode;target.ProtocolGroupCode=original.ProtocolGroupCode;target.ProtocolTaxMappingVerified=original.ProtocolTaxMappingVerified;target.Uktzed=original.Uktzed;target.RequiresUktzed=original.RequiresUktzed;target.RequiresProductBarcode=original.RequiresProductBarcode;target.RequiresExciseMark=original.RequiresExciseMark;target.MarkingMode=original.MarkingMode; }
    }
}
