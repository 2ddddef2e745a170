/*
 * Carries every repository, service and resolved collaborator built by the composition root, so
 * callers reach the whole graph through one object.
 */
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// All properties are settable, but services already constructed keep the instances they were
    /// given, so replacing a property afterwards does not rewire them.
    /// </summary>
    public sealed class PrroNativeLocalServiceBundle
    {
        public PrroNativeSubmissionRepository Submissions { get; set; }

        public PrroNativeChainRepository Chain { get; set; }

        public PrroNativeShiftStateRepository Shifts { get; set; }

        public PrroNativeHeaderProfileSnapshotRepository HeaderSnapshots { get; set; }

        public PrroNativeSigningEvidenceRepository SigningEvidence { get; set; }

        public PrroNativeSchemaTrustRepository SchemaTrust { get; set; }

        public PrroNativeFiscalJobIdentityRepository FiscalJobIdentity { get; set; }

        public PrroNativeProductFiscalMetadataRepository ProductMetadata { get; set; }

        public PrroNativePaymentMappingRepository PaymentMappings { get; set; }

        public PrroNativeTaxCatalogRepository TaxCatalog { get; set; }

        /// <summary>
        /// When built by PrroNativeLocalCompositionRoot, this is the same journal instance that
        /// StartupRecovery and Diagnostics were constructed with.
        /// </summary>
        public PrroNativeRecoveryJournalRepository RecoveryJournal { get; set; }

        public PrroNativePhysicalEvidenceRepository PhysicalEvidence { get; set; }

        public PrroNativePreparationBootstrapService PreparationBootstrap { get; set; }

        public PrroNativeSigningOrchestrator Signing { get; set; }

        public PrroNativeCompositeSendReadinessService Readiness { get; set; }

        public PrroNativeLocalFiscalWorkflow LocalWorkflow { get; set; }

        public PrroNativeStartupRecoveryRunner StartupRecovery { get; set; }

        public PrroNativeDiagnosticSnapshotService Diagnostics { get; set; }

        public IPrroNativeHeaderProfileProvider HeaderProvider { get; set; }

        public IPrroFiscalDocumentKepSigner FiscalSigner { get; set; }

        public IPrroNativeReviewedTaxStrategy TaxStrategy { get; set; }

        public IPrroDpsTestSendAdapter TestSendAdapter { get; set; }

        public IPrroDpsDateTimeWireProvider DateTimeWireProvider { get; set; }

        /// <summary>
        /// This value is not stored on the bundle: it reads the static
        /// PrroDpsTestSendContract.TransportCompiledEnabled on every access, so it is the same for
        /// every bundle.
        /// </summary>
        public bool TransportCompiledEnabled
        {
            get { return PrroDpsTestSendContract.TransportCompiledEnabled; }
        }
    }
}
