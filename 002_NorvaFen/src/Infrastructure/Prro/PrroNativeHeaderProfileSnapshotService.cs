/*
 * Captures, per fiscal job, a snapshot of the header profile resolved for a fiscal profile. It
 * later returns a header template only from a stored snapshot whose recomputed identity hash still
 * matches. CaptureForJob must run for a job before GetTemplate, which throws when no snapshot
 * exists for that job.
 */
using System;

using NorvaFen.Data;
using NorvaFen.Infrastructure.Prro;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroNativeHeaderProfileSnapshotService
    {
        private readonly IPrroNativeHeaderProfileProvider _provider;
        private readonly PrroNativeHeaderProfileSnapshotRepository _repository;

        public PrroNativeHeaderProfileSnapshotService(
            IPrroNativeHeaderProfileProvider provider,
            PrroNativeHeaderProfileSnapshotRepository repository)
        {
            // A null provider is replaced by the unconfigured provider rather than rejected, while
            // a null repository throws.
            _provider = provider ?? new UnconfiguredPrroNativeHeaderProfileProvider();
            _repository = repository ?? throw new ArgumentNullException("repository");
        }

        public PrroNativeHeaderProfileSnapshot CaptureForJob(
            long fiscalJobId,
            long fiscalProfileId,
            DateTime utcNow)
        {
            if (!_provider.IsConfigured)
            {
                throw new InvalidOperationException(_provider.ConfigurationMessage);
            }

            PrroNativeHeaderProfileSource source = _provider.Resolve(fiscalProfileId);
            if (source == null)
            {
                throw new InvalidOperationException("Native PRRO header provider returned no source.");
            }

            // A source for a different profile is refused. For example, asking for profile 7 and
            // getting FiscalProfileId 8 throws, so a job is never captured with another profile's
            // header.
            if (source.FiscalProfileId != fiscalProfileId)
            {
                throw new InvalidOperationException(
                    "Header provider returned a different fiscal profile.");
            }

            // A blank ProviderId on the returned source is filled from the provider itself,
            // changing the source object before the policy builds the snapshot from it.
            if (string.IsNullOrWhiteSpace(source.ProviderId))
            {
                source.ProviderId = _provider.ProviderId;
            }

            PrroNativeHeaderProfileSnapshot snapshot =
                PrroNativeHeaderProfileSnapshotPolicy.Create(fiscalJobId, source, utcNow);

            return _repository.Capture(snapshot);
        }

        public PrroFiscalXmlCoreHeader GetTemplate(long fiscalJobId)
        {
            PrroNativeHeaderProfileSnapshot snapshot = _repository.Get(fiscalJobId)
                ?? throw new InvalidOperationException(
                    "Immutable Native PRRO CHECKHEAD profile snapshot was not captured for fiscal job.");

            // The hash is recomputed from the stored fields and compared, ignoring case, with the
            // stored IdentitySha256; any difference throws instead of returning a template.
            string actualSha =
                PrroNativeHeaderProfileSnapshotPolicy.ComputeIdentitySha256(snapshot);

            if (!string.Equals(
                actualSha,
                snapshot.IdentitySha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Durable Native PRRO CHECKHEAD snapshot integrity check failed.");
            }

            return snapshot.ToHeaderTemplate();
        }
    }
}
