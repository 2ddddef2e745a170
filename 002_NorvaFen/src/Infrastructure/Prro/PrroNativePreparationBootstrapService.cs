/*
 * Runs local fiscal-receipt preparation for a sale or a return in a fixed order. First come
 * request checks and the shift gate. Next the job identity and header snapshot are captured and
 * the enabled fiscal-check schema bundle is verified. Taxes and a projection of the receipt are
 * built after that, and only then is the document preparation service, which receives the chain
 * repository, constructed and run. A failure in any earlier step throws before that service
 * exists, which is what the messages mean by the local number not being reserved. The result
 * combines identity, header snapshot, bundle id and fingerprint, projection row counts and the
 * preparation outcome.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
	/// <summary>
	/// Бойовий prepare path: durable UID/time + CHECKHEAD + trusted schema + reviewed product/tax/payment projection
	/// обчислені ДО резервування chain.LocalNumber. Жодного KEP/mTLS/DPS або мережі.
	/// </summary>
	public sealed class PrroNativePreparationBootstrapRequest
	{
		/// <summary>
		/// All four ids must be positive and SourceKind must be non-blank and at most 32 characters
		/// after trimming; DemandCommon enforces this for both entry points.
		/// </summary>
		public long FiscalJobId { get; set; }
		public long StoreId { get; set; }
		public long FiscalProfileId { get; set; }
		public string SourceKind { get; set; }
		public long SourceId { get; set; }
		public DateTime DocumentLocalTime { get; set; }
		public NorvaFen.Models.Sale Sale { get; set; }
		/// <summary>
		/// Exactly one of Sale and Return must be set, matching the entry point called, and
		/// SourceId must equal that object's Id.
		/// </summary>
		public NorvaFen.Models.SaleReturn Return { get; set; }
		/// <summary>
		/// Required and non-blank for returns; it is passed to both the projection and the
		/// preparation service.
		/// </summary>
		public string OriginalFiscalDocumentNumber { get; set; }
		public PrroNativeShiftSnapshot Shift { get; set; }
	}

	public sealed class PrroNativePreparationBootstrapResult
	{
		public PrroNativeFiscalJobIdentity FiscalJobIdentity { get; set; }
		public PrroNativeHeaderProfileSnapshot HeaderSnapshot { get; set; }
		public string SchemaBundleId { get; set; }
		public string SchemaBundleFingerprintSha256 { get; set; }
		/// <summary>
		/// These counts come from the projection built before preparation, not from the prepared
		/// document; a null list counts as zero.
		/// </summary>
		public int ProductCount { get; set; }
		public int TaxRowCount { get; set; }
		public int PaymentRowCount { get; set; }
		public PrroNativePreparationResult Preparation { get; set; }
		public string Message { get; set; }
	}

	public sealed class PrroNativePreparationBootstrapService
	{
		private readonly NorvaFen.Data.PrroNativeFiscalJobIdentityRepository _jobIdentity;
		private readonly PrroNativeHeaderProfileSnapshotService _headers;
		private readonly NorvaFen.Data.PrroNativeSchemaTrustRepository _schemaTrust;
		private readonly PrroNativeSchemaValidatorFactory _schemaFactory;
		private readonly NorvaFen.Data.PrroNativeChainRepository _chain;
		private readonly NorvaFen.Data.PrroNativeSubmissionRepository _submissions;
		private readonly NorvaFen.Data.PrroNativeProductFiscalMetadataRepository _productsRepo;
		private readonly NorvaFen.Data.PrroNativePaymentMappingRepository _paymentsRepo;
		private readonly NorvaFen.Data.PrroNativeTaxCatalogRepository _taxCatalog;
		private readonly IPrroNativeReviewedTaxStrategy _reviewedTax;

		public PrroNativePreparationBootstrapService(
			NorvaFen.Data.PrroNativeFiscalJobIdentityRepository jobIdentity,
			PrroNativeHeaderProfileSnapshotService headers,
			NorvaFen.Data.PrroNativeSchemaTrustRepository schemaTrust,
			NorvaFen.Data.PrroNativeChainRepository chain,
			NorvaFen.Data.PrroNativeSubmissionRepository submissions,
			NorvaFen.Data.PrroNativeProductFiscalMetadataRepository productsRepo,
			NorvaFen.Data.PrroNativePaymentMappingRepository paymentsRepo,
			NorvaFen.Data.PrroNativeTaxCatalogRepository taxCatalog,
			IPrroNativeReviewedTaxStrategy reviewedTax)
		{
			_jobIdentity = jobIdentity ?? throw new ArgumentNullException("jobIdentity");
			_headers = headers ?? throw new ArgumentNullException("headers");
			_schemaTrust = schemaTrust ?? throw new ArgumentNullException("schemaTrust");
			// The validator factory is not injected; it is built from the same schema trust
			// repository that PrepareCore consults for the enabled bundle.
			_schemaFactory = new PrroNativeSchemaValidatorFactory(_schemaTrust);
			_chain = chain ?? throw new ArgumentNullException("chain");
			_submissions = submissions ?? throw new ArgumentNullException("submissions");
			_productsRepo = productsRepo ?? throw new ArgumentNullException("productsRepo");
			_paymentsRepo = paymentsRepo ?? throw new ArgumentNullException("paymentsRepo");
			_taxCatalog = taxCatalog ?? throw new ArgumentNullException("taxCatalog");
			// A null tax strategy is allowed and replaced by the unconfigured strategy, unlike
			// every other dependency, which throws on null.
			_reviewedTax = reviewedTax ?? new UnconfiguredPrroNativeReviewedTaxStrategy();
		}

		public PrroNativePreparationBootstrapResult PrepareSale(PrroNativePreparationBootstrapRequest request, DateTime utcNow)
		{
			// DemandCommon runs first, so a null request or a blocked shift fails before the
			// Sale-only check.
			DemandCommon(request, utcNow);
			if (request.Sale == null || request.Return != null) throw new InvalidOperationException("Bootstrap Sale request must contain Sale only.");
			if (request.SourceId != request.Sale.Id) throw new InvalidOperationException("Bootstrap SourceId does not match Sale.Id.");
			return PrepareCore(request, false, utcNow);
		}

		public PrroNativePreparationBootstrapResult PrepareReturn(PrroNativePreparationBootstrapRequest request, DateTime utcNow)
		{
			DemandCommon(request, utcNow);
			if (request.Return == null || request.Sale != null) throw new InvalidOperationException("Bootstrap Return request must contain SaleReturn only.");
			if (request.SourceId != request.Return.Id) throw new InvalidOperationException("Bootstrap SourceId does not match SaleReturn.Id.");
			// Checked here, before PrepareCore, so a return without its original document number
			// stops before identity capture and before the preparation service runs.
			if (string.IsNullOrWhiteSpace(request.OriginalFiscalDocumentNumber)) throw new InvalidOperationException("Return requires original fiscal document number before any local-number reservation.");
			return PrepareCore(request, true, utcNow);
		}

		private PrroNativePreparationBootstrapResult PrepareCore(PrroNativePreparationBootstrapRequest request, bool isReturn, DateTime utcNow)
		{
			// Identity capture is the first step. The bootstrap fields are copied as they are, and
			// the captured identity is bound onto the preparation request further down.
			PrroNativeFiscalJobIdentity identity = _jobIdentity.Capture(new PrroNativeFiscalJobIdentityCaptureRequest
			{
				FiscalJobId = request.FiscalJobId,
				StoreId = request.StoreId,
				FiscalProfileId = request.FiscalProfileId,
				SourceKind = request.SourceKind,
				SourceId = request.SourceId,
				DocumentLocalTime = request.DocumentLocalTime
			}, utcNow);

			// The snapshot's template drives only the count projection; the preparation request
			// takes its template from GetTemplate for the job.
			PrroNativeHeaderProfileSnapshot headerSnapshot = _headers.CaptureForJob(request.FiscalJobId, request.FiscalProfileId, utcNow);
			// Only the bundle enabled under FiscalCheck is used. A missing bundle, or one that
			// fails local verification, throws with all verification errors joined by ' | '.
			PrroNativeSchemaBundle bundle = _schemaTrust.GetEnabled("FiscalCheck");
			if (bundle == null) throw new InvalidOperationException("No active trusted fiscal-check XSD bundle. Local number was not reserved.");
			PrroNativeSchemaBundleVerification verify = PrroNativeSchemaBundlePolicy.VerifyLocalBundle(bundle);
			if (!verify.Trusted) throw new InvalidOperationException("Active fiscal-check XSD bundle is not trusted. Local number was not reserved: " + string.Join(" | ", verify.Errors.ToArray()));
			// The fingerprint is computed only after verification passes and is returned in the
			// result.
			string bundleFingerprint = PrroNativeSchemaBundleFingerprint.Compute(bundle);

			// The same resolver and mapper instances serve tax building, the projection and the
			// preparation service.
			DatabasePrroNativeProductFiscalMetadataResolver products = new DatabasePrroNativeProductFiscalMetadataResolver(_productsRepo);
			DatabasePrroNativePaymentMapper payments = new DatabasePrroNativePaymentMapper(_paymentsRepo);
			PrroNativeTaxInputFactory taxFactory = new PrroNativeTaxInputFactory(products);
			PrroNativeTaxSummaryBuilder taxBuilder = new PrroNativeTaxSummaryBuilder(_taxCatalog, _reviewedTax);
			// Taxes are built once from the sale or return lines and fed to the projection. The
			// preparation service gets the tax catalog and strategy itself.
			IList<PrroFiscalReceiptTax> taxes = isReturn
				? taxBuilder.Build(taxFactory.ForReturn(request.FiscalProfileId, request.Return))
				: taxBuilder.Build(taxFactory.ForSale(request.FiscalProfileId, request.Sale));

			PrroFiscalXmlCoreHeader headerTemplate = headerSnapshot.ToHeaderTemplate();
			PrroNorvafenSaleProjectionBuilder projectionBuilder = new PrroNorvafenSaleProjectionBuilder(products, payments);
			// Built before the preparation service runs, so any exception from the projection
			// builder stops the flow before that service. The document is used only for the row
			// counts in the result.
			PrroFiscalReceiptDocument projectionForCounts;
			if (isReturn)
			{
				projectionForCounts = projectionBuilder.BuildReturn(request.FiscalProfileId, request.Return, headerTemplate, request.OriginalFiscalDocumentNumber, taxes);
			}
			else
			{
				projectionForCounts = projectionBuilder.BuildSale(request.FiscalProfileId, request.Sale, headerTemplate, taxes);
			}

			PrroNativePreparationRequest prepRequest = new PrroNativePreparationRequest
			{
				FiscalJobId = request.FiscalJobId,
				StoreId = request.StoreId,
				FiscalProfileId = request.FiscalProfileId,
				SourceKind = request.SourceKind,
				SourceId = request.SourceId,
				HeaderTemplate = _headers.GetTemplate(request.FiscalJobId),
				Sale = request.Sale,
				Return = request.Return,
				Shift = request.Shift
			};
			// The initializer above leaves DocumentUid and DocumentLocalTime unset; the captured
			// identity is bound onto the request here, before preparation.
			PrroNativeFiscalJobIdentityBinder.Apply(prepRequest, identity);

			// A fresh fiscal-check validator is created from the factory for each preparation.
			PrroNativeDocumentPreparationService prepService = new PrroNativeDocumentPreparationService(
				_chain,
				_submissions,
				products,
				payments,
				_taxCatalog,
				_reviewedTax,
				_schemaFactory.CreateFiscalCheckValidator());

			// Returns pass the original document number separately; sales do not.
			PrroNativePreparationResult prep = isReturn
				? prepService.PrepareReturn(prepRequest, request.OriginalFiscalDocumentNumber, utcNow)
				: prepService.PrepareSale(prepRequest, utcNow);

			return new PrroNativePreparationBootstrapResult
			{
				FiscalJobIdentity = identity,
				HeaderSnapshot = headerSnapshot,
				SchemaBundleId = bundle.BundleId,
				SchemaBundleFingerprintSha256 = bundleFingerprint,
				ProductCount = projectionForCounts.Items == null ? 0 : projectionForCounts.Items.Count,
				TaxRowCount = projectionForCounts.Taxes == null ? 0 : projectionForCounts.Taxes.Count,
				PaymentRowCount = projectionForCounts.Payments == null ? 0 : projectionForCounts.Payments.Count,
				Preparation = prep,
				Message = "Immutable UID/time + CHECKHEAD + trusted XSD + product/tax/payment projection passed before local-number reservation; local preparation executed. No KEP/network."
			};
		}

		private static void DemandCommon(PrroNativePreparationBootstrapRequest request, DateTime utcNow)
		{
			if (request == null) throw new ArgumentNullException("request");
			if (request.FiscalJobId <= 0L || request.StoreId <= 0L || request.FiscalProfileId <= 0L || request.SourceId <= 0L)
				throw new InvalidOperationException("Bootstrap durable identity is incomplete.");
			if (string.IsNullOrWhiteSpace(request.SourceKind) || request.SourceKind.Trim().Length > 32)
				throw new InvalidOperationException("Bootstrap SourceKind is invalid.");
			// Called for its check; the returned value is not used here.
			PrroNativeFiscalJobIdentityPolicy.NormalizeLocalTime(request.DocumentLocalTime);
			// The shift gate is evaluated at utcNow, and a blocked gate throws with its reason
			// appended.
			PrroNativeShiftGate shift = PrroNativeShiftPolicy.CanPrepareFiscalReceipt(request.Shift, utcNow);
			if (!shift.Allowed) throw new InvalidOperationException("Bootstrap shift gate BLOCKED before local-number reservation: " + shift.Reason);
		}
	}
}
