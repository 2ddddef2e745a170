/*
 * Holds the v0.3 service-document constants, two database-backed resolvers and a self-test header
 * fixture. The payment mapper loads the profile's mapping for one payment type. It refuses a
 * missing or disabled mapping and passes the rest through the mapping policy's reviewed-default
 * demand. It then builds a payment row from the mapping's form code and name and the caller's
 * amount. The product resolver loads a product's fiscal metadata, refuses a missing record, and
 * returns what the metadata policy's normalisation and validation give back.
 */
using System;
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>Protocol constants of the v0.3 service documents.</summary>
    public static class PrroV03Constants
    {
        public const int OpenShiftLocalNumber = 0;
        public const int PingLocalNumber = int.MaxValue;
        public const int SendChkV2ServiceType = 108;
        public const int SendChkV2ConnectivityCheckServiceType = 111;
    }

    /// <summary>Payment forms from the profile's audited mapping; an unmapped or disabled type is refused.</summary>
    public sealed class DatabasePrroNativePaymentMapper : IPrroNativePaymentMapper
    {
        private readonly PrroNativePaymentMappingRepository _repository;

        public DatabasePrroNativePaymentMapper(PrroNativePaymentMappingRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public PrroFiscalReceiptPayment Map(long fiscalProfileId, int rowNumber, string norvafenPaymentType, decimal amount)
        {
            var mapping = _repository.Get(fiscalProfileId, norvafenPaymentType);
            // A mapping that exists but is disabled is refused exactly like a missing one; the
            // message names the payment type and the profile id.
            if (mapping == null || !mapping.IsEnabled)
                throw new InvalidOperationException("Для типу оплати «" + norvafenPaymentType + "» немає перевіреного зіставлення Native ПРРО у профілі #" + fiscalProfileId + ".");
            // Runs after the null and enabled checks, so the policy only ever receives an
            // existing, enabled mapping.
            PrroNativePaymentMappingPolicy.DemandReviewedDefault(mapping);
            // The mapping supplies only the form code and name; RowNumber and Sum are taken
            // unchanged from the caller.
            return new PrroFiscalReceiptPayment
            {
                RowNumber = rowNumber,
                PaymentFormCode = mapping.PayFormCode,
                PaymentFormName = mapping.PayFormName,
                Sum = amount
            };
        }
    }

    /// <summary>Product fiscal metadata as stored for Native PRRO; a product without it is refused.</summary>
    public sealed class DatabasePrroNativeProductFiscalMetadataResolver : IPrroNativeProductFiscalMetadataResolver
    {
        private readonly PrroNativeProductFiscalMetadataRepository _repository;

        public DatabasePrroNativeProductFiscalMetadataResolver(PrroNativeProductFiscalMetadataRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public PrroNativeProductFiscalMetadata Resolve(long productId)
        {
            var value = _repository.Get(productId);
            if (value == null)
                throw new InvalidOperationException("Native PRRO fiscal metadata is not configured for product #" + productId + ".");
            // The caller gets the policy's result, which need not be the same object the
            // repository returned.
            return PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(value);
        }
    }
}

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>The v0.36 CHECK-CORE header fixture that later self-tests build their artifacts from.</summary>
    public static class PrroV036SelfTest
    {
        /// <summary>
        /// Each call builds a new header with fixed values and Testing set, so a self-test can
        /// change its copy without affecting others.
        /// </summary>
        public static PrroFiscalXmlCoreHeader Fixture()
        {
            return new PrroFiscalXmlCoreHeader
            {
                DocumentTypeCode = 0,
                DocumentUid = new System.Guid("6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7"),
                TaxId = "1234567890",
                OrganizationName = "ФОП Тестовий",
                PointName = "Магазин",
                PointAddress = "м. Київ, вул. Тестова, 1",
                DocumentLocalTime = new System.DateTime(2026, 3, 5, 10, 15, 30),
                LocalNumber = 1,
                CashDeskNumber = 1,
                FiscalNumber = "4000002411",
                CashierName = "Касир",
                FormatVersion = "1",
                Testing = true
            };
        }
    }
}
