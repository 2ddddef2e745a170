/*
 * Builds the exact fiscal XML for a sale or a return and stores it durably, without signing or
 * network activity. PrepareSale and PrepareReturn check the request and the receipt shift, then
 * pass PrepareCore a delegate that builds the document once a chain slot is reserved. PrepareCore
 * reserves the chain slot, projects and serializes the document, and validates the XML. On a
 * validation block it releases the slot and returns a "Blocked" result. Otherwise it stores the
 * submission and marks the chain prepared. On exceptions it compensates on the chain according to
 * how far the pipeline got, then rethrows.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeDocumentPreparationService
    {
        private readonly PrroNativeChainRepository _chain;
        private readonly PrroNativeSubmissionRepository _submissions;
        private readonly PrroNorvafenSaleProjectionBuilder _projection;
        private readonly PrroFiscalReceiptXmlSerializer _serializer;
        private readonly PrroFiscalXmlValidationPipeline _validation;
        private readonly PrroNativeTaxInputFactory _taxInput;
        private readonly PrroNativeTaxSummaryBuilder _taxSummary;
        /// <summary>
        /// A null product metadata resolver or payment mapper is replaced by its Unconfigured
        /// counterpart. The same metadata instance feeds both the sale projection and the tax input
        /// factory, so lines and taxes are derived from one source. taxCatalog is required, while
        /// reviewedTaxStrategy and schemaValidator are passed through as given.
        /// </summary>
        public PrroNativeDocumentPreparationService(PrroNativeChainRepository chain, PrroNativeSubmissionRepository submissions, IPrroNativeProductFiscalMetadataResolver productMetadata, IPrroNativePaymentMapper paymentMapper, PrroNativeTaxCatalogRepository taxCatalog, IPrroNativeReviewedTaxStrategy reviewedTaxStrategy, IPrroFiscalXmlSchemaValidator schemaValidator)
        {
            _chain = chain ?? throw new ArgumentNullException("chain");
            _submissions = submissions ?? throw new ArgumentNullException("submissions");
            IPrroNativeProductFiscalMetadataResolver metadata = productMetadata ?? new UnconfiguredPrroNativeProductFiscalMetadataResolver();
            _projection = new PrroNorvafenSaleProjectionBuilder(metadata, paymentMapper ?? new UnconfiguredPrroNativePaymentMapper());
            _taxInput = new PrroNativeTaxInputFactory(metadata);
            _taxSummary = new PrroNativeTaxSummaryBuilder(taxCatalog ?? throw new ArgumentNullException("taxCatalog"), reviewedTaxStrategy);
            _serializer = new PrroFiscalReceiptXmlSerializer();
            _validation = new PrroFiscalXmlValidationPipeline(schemaValidator);
        }

        /// <summary>
        /// A sale request must carry only a Sale, and its SourceId must equal Sale.Id. Both checks
        /// and the shift check run before any chain reservation is taken.
        /// </summary>
        public PrroNativePreparationResult PrepareSale(PrroNativePreparationRequest request, DateTime utcNow)
        {
            DemandCommon(request);
            if (request.Sale == null) throw new InvalidOperationException("Sale source is missing.");
            if (request.Return != null) throw new InvalidOperationException("Preparation request cannot contain Sale and Return simultaneously.");
            if (request.SourceId != request.Sale.Id) throw new InvalidOperationException("SourceId does not match Sale.Id.");
            PrroNativePreparationHeaderBinder.DemandReceiptShift(request, utcNow);
            // The delegate runs inside PrepareCore after Reserve, because the header is bound with
            // the reservation. Taxes are summarised from the sale's tax inputs before projection.
            return PrepareCore(request, "Receipt", false, delegate(PrroNativeChainReservation reservation)
            {
                PrroFiscalXmlCoreHeader header = PrroNativePreparationHeaderBinder.Bind(request.HeaderTemplate, reservation, request.DocumentUid, request.DocumentLocalTime);
                IList<PrroFiscalReceiptTax> taxes = _taxSummary.Build(_taxInput.ForSale(request.FiscalProfileId, request.Sale));
                return _projection.BuildSale(request.FiscalProfileId, request.Sale, header, taxes);
            }, utcNow);
        }

        /// <summary>
        /// Identical to PrepareSale except for the "Return" chain kind and the return source.
        /// originalFiscalDocumentNumber is passed straight to the projection without checks here.
        /// </summary>
        public PrroNativePreparationResult PrepareReturn(PrroNativePreparationRequest request, string originalFiscalDocumentNumber, DateTime utcNow)
        {
            DemandCommon(request);
            if (request.Return == null) throw new InvalidOperationException("SaleReturn source is missing.");
            if (request.Sale != null) throw new InvalidOperationException("Preparation request cannot contain Sale and Return simultaneously.");
            if (request.SourceId != request.Return.Id) throw new InvalidOperationException("SourceId does not match SaleReturn.Id.");
            PrroNativePreparationHeaderBinder.DemandReceiptShift(request, utcNow);
            return PrepareCore(request, "Return", false, delegate(PrroNativeChainReservation reservation)
            {
                PrroFiscalXmlCoreHeader header = PrroNativePreparationHeaderBinder.Bind(request.HeaderTemplate, reservation, request.DocumentUid, request.DocumentLocalTime);
                IList<PrroFiscalReceiptTax> taxes = _taxSummary.Build(_taxInput.ForReturn(request.FiscalProfileId, request.Return));
                return _projection.BuildReturn(request.FiscalProfileId, request.Return, header, originalFiscalDocumentNumber, taxes);
            }, utcNow);
        }

        /// <summary>
        /// reservation being non-null means a chain slot is held and may need compensation.
        /// submissionDurable turns true only after the submission store returns, and it decides
        /// which compensation the catch block applies.
        /// </summary>
        private PrroNativePreparationResult PrepareCore(PrroNativePreparationRequest request, string chainKind, bool opening, Func<PrroNativeChainReservation, PrroFiscalReceiptDocument> project, DateTime utcNow)
        {
            PrroNativeChainReservation reservation = null;
            PrroFiscalXmlCoreArtifact artifact = null;
            bool submissionDurable = false;
            try
            {
                reservation = _chain.Reserve(new PrroNativeChainReserveRequest
                {
                    FiscalProfileId = request.FiscalProfileId,
                    FiscalJobId = request.FiscalJobId,
                    Kind = chainKind,
                    IsOpeningShift = opening
                }, utcNow);
                PrroFiscalReceiptDocument document = project(reservation);
                artifact = _serializer.Build(document);
                // Validation uses the CompleteCheck shape. A report that is not ReadyForSigning
                // stops the pipeline before anything is stored.
                PrroFiscalXmlValidationReport validation = _validation.Validate(artifact, PrroFiscalXmlDocumentShape.CompleteCheck);
                if (!validation.ReadyForSigning)
                {
                    // The blocked path releases the reservation as not accepted, with the
                    // validator message appended. The result re-reads the chain via GetByJob so it
                    // reflects the updated state, and Submission is left null.
                    _chain.ConfirmNotAccepted(request.FiscalJobId, "Local XML/XSD validation blocked before any signing/network. " + (validation.Message ?? string.Empty), utcNow);
                    return new PrroNativePreparationResult { Status = "Blocked", Message = "Native PRRO preparation blocked by local validation/XSD gate.", FiscalJobId = request.FiscalJobId, FiscalProfileId = request.FiscalProfileId, LocalNumber = reservation.LocalNumber, PreviousXmlSha256 = reservation.ExpectedPreviousXmlSha256, XmlSha256 = artifact.XmlSha256, Validation = validation, ChainReservation = _chain.GetByJob(request.FiscalJobId) };
                }
                PrroNativeSubmissionSnapshot submission = _submissions.Prepare(request.FiscalJobId, request.StoreId, request.FiscalProfileId, request.SourceKind, request.SourceId, artifact, utcNow);
                // This is set immediately after Prepare. If MarkPrepared then throws, the catch
                // flags the job for review instead of releasing a slot that a stored submission
                // already points at.
                submissionDurable = true;
                PrroNativeChainReservation prepared = _chain.MarkPrepared(request.FiscalJobId, artifact.XmlSha256, utcNow);
                return new PrroNativePreparationResult { Status = "Prepared", Message = "Native PRRO exact XML prepared, XSD validated and stored durably. KEP/network not executed.", FiscalJobId = request.FiscalJobId, FiscalProfileId = request.FiscalProfileId, LocalNumber = reservation.LocalNumber, PreviousXmlSha256 = reservation.ExpectedPreviousXmlSha256, XmlSha256 = artifact.XmlSha256, Validation = validation, ChainReservation = prepared, Submission = submission };
            }
            catch (Exception ex)
            {
                // When Reserve itself threw, there is nothing to undo, and the exception is simply
                // rethrown.
                if (reservation != null)
                {
                    try
                    {
                        if (submissionDurable) _chain.MarkNeedsReview(request.FiscalJobId, "Durable submission exists but preparation pipeline did not complete cleanly: " + ex.Message, utcNow);
                        else
                        {
                            // Only a chain still in state "Reserved" is released. Any other state
                            // read here is left untouched.
                            PrroNativeChainReservation current = _chain.GetByJob(request.FiscalJobId);
                            if (current != null && current.State == "Reserved")
                                _chain.ConfirmNotAccepted(request.FiscalJobId, "Local preparation failed before durable submission/sign/network: " + ex.Message, utcNow);
                        }
                    }
                    catch { }
                }
                throw;
            }
            finally { if (artifact != null) artifact.Dispose(); }
        }

        /// <summary>
        /// Every id must be positive, the uid non-empty, the local time non-default and the header
        /// template present. SourceKind must be 1 to 32 characters after trimming, so whitespace
        /// alone is rejected.
        /// </summary>
        private static void DemandCommon(PrroNativePreparationRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.FiscalJobId <= 0 || request.StoreId <= 0 || request.FiscalProfileId <= 0 || request.SourceId <= 0)
                throw new InvalidOperationException("Native PRRO preparation durable identity is incomplete.");
            if (request.DocumentUid == Guid.Empty) throw new InvalidOperationException("Durable document UID is required.");
            if (request.DocumentLocalTime == default(DateTime)) throw new InvalidOperationException("Durable document local time is required.");
            if (request.HeaderTemplate == null) throw new InvalidOperationException("Fiscal profile/header template is missing.");
            if (string.IsNullOrWhiteSpace(request.SourceKind) || request.SourceKind.Trim().Length > 32) throw new InvalidOperationException("SourceKind is invalid.");
        }
    }
}
