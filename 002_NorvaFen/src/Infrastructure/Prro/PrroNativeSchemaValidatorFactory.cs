/*
 * Builds the fiscal-check XSD validator: it returns the trusted-bundle validator only when an
 * enabled "FiscalCheck" bundle exists and passes local verification, and otherwise an unconfigured
 * validator.
 */
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro;

public sealed class PrroNativeSchemaValidatorFactory
{
    private readonly PrroNativeSchemaTrustRepository _repository;
    public PrroNativeSchemaValidatorFactory(PrroNativeSchemaTrustRepository repository)
    {
        _repository = repository ?? throw new System.ArgumentNullException(nameof(repository));
    }

    public IPrroFiscalXmlSchemaValidator CreateFiscalCheckValidator()
    {
        var bundle = _repository.GetEnabled("FiscalCheck");
        if (bundle == null) return new UnconfiguredPrroFiscalXmlSchemaValidator();
        return PrroNativeSchemaBundlePolicy.VerifyLocalBundle(bundle).Trusted
            ? new TrustedBundlePrroFiscalXmlSchemaValidator(bundle)
            : new UnconfiguredPrroFiscalXmlSchemaValidator();
    }
}
