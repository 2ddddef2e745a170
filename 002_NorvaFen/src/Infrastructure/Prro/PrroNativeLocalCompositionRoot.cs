/*
 * Builds the local fiscal service graph in one call. It creates a new instance of every
 * repository, substitutes a default for each optional collaborator left null, and constructs the
 * services in dependency order, so each receives the same repository instances as the others.
 * Those shared repositories are the state the services coordinate through; for example, the
 * submission repository is passed to bootstrap, signing, readiness, workflow, recovery and
 * projection. Everything built, including the chosen collaborators, is returned in one bundle.
 * Each call yields a separate graph that shares no repository with an earlier one.
 */
using NorvaFen.Data;

namespace NorvaFen.Infrastructure.Prro
{
    public static class PrroNativeLocalCompositionRoot
    {
        public static PrroNativeLocalServiceBundle CreateSafe(
            IPrroNativeHeaderProfileProvider headerProvider = null,
            IPrroFiscalDocumentKepSigner fiscalSigner = null,
            IPrroNativeReviewedTaxStrategy taxStrategy = null,
            IPrroDpsTestSendAdapter testSendAdapter = null,
            IPrroDpsDateTimeWireProvider dateTimeWireProvider = null)
        {
            // Repositories are created here and nowhere else in this method, so every service
            // below that takes one is bound to these exact objects.
            PrroNativeSubmissionRepository submissions = new PrroNativeSubmissionRepository();
            PrroNativeChainRepository chain = new PrroNativeChainRepository();
            PrroNativeShiftStateRepository shifts = new PrroNativeShiftStateRepository();
            PrroNativeHeaderProfileSnapshotRepository headerSnapshots =
                new PrroNativeHeaderProfileSnapshotRepository();
            PrroNativeSigningEvidenceRepository signing = new PrroNativeSigningEvidenceRepository();
            PrroNativeSchemaTrustRepository schemaTrust = new PrroNativeSchemaTrustRepository();
            PrroNativeFiscalJobIdentityRepository jobIdentity =
                new PrroNativeFiscalJobIdentityRepository();
            PrroNativeProductFiscalMetadataRepository product =
                new PrroNativeProductFiscalMetadataRepository();
            PrroNativePaymentMappingRepository payments =
                new PrroNativePaymentMappingRepository();
            PrroNativeTaxCatalogRepository tax = new PrroNativeTaxCatalogRepository();
            PrroNativeRecoveryJournalRepository recoveryJournal =
                new PrroNativeRecoveryJournalRepository();
            PrroNativePhysicalEvidenceRepository physicalEvidence =
                new PrroNativePhysicalEvidenceRepository();

            // Each optional argument wins when supplied, and null falls back to a default. Three
            // of the defaults are the unconfigured implementations, while the signer comes from
            // PrroIitEusignRuntime and the test send adapter is a DpsTestGrpcSendChkV2Adapter
            // built with 15.
            IPrroNativeHeaderProfileProvider header = headerProvider
                ?? new UnconfiguredPrroNativeHeaderProfileProvider();
            IPrroFiscalDocumentKepSigner kep = fiscalSigner
                ?? PrroIitEusignRuntime.CreateFiscalDocumentSigner();
            IPrroNativeReviewedTaxStrategy reviewedTax = taxStrategy
                ?? new UnconfiguredPrroNativeReviewedTaxStrategy();
            IPrroDpsTestSendAdapter adapter = testSendAdapter
                ?? new DpsTestGrpcSendChkV2Adapter(15);
            IPrroDpsDateTimeWireProvider dateTime = dateTimeWireProvider
                ?? new UnconfiguredPrroDpsDateTimeWireProvider();

            // The header snapshot service is built before bootstrap because bootstrap takes it as
            // a dependency; it and the readiness service both work against headerSnapshots.
            PrroNativeHeaderProfileSnapshotService headerSnapshotService =
                new PrroNativeHeaderProfileSnapshotService(header, headerSnapshots);

            PrroNativePreparationBootstrapService bootstrap =
                new PrroNativePreparationBootstrapService(
                    jobIdentity,
                    headerSnapshotService,
                    schemaTrust,
                    chain,
                    submissions,
                    product,
                    payments,
                    tax,
                    reviewedTax);

            // The fiscal check validator is created from the same schemaTrust repository that
            // bootstrap and readiness receive, and it is handed to the signing orchestrator.
            IPrroFiscalXmlSchemaValidator validator =
                new PrroNativeSchemaValidatorFactory(schemaTrust)
                    .CreateFiscalCheckValidator();

            PrroNativeSigningOrchestrator orchestrator =
                new PrroNativeSigningOrchestrator(
                    submissions,
                    validator,
                    kep,
                    signing);

            // Readiness receives the resolved adapter and date-time provider along with six
            // repositories, so the collaborators it checks are the same ones exposed on the
            // bundle.
            PrroNativeCompositeSendReadinessService readinessService =
                new PrroNativeCompositeSendReadinessService(
                    submissions,
                    chain,
                    headerSnapshots,
                    signing,
                    schemaTrust,
                    shifts,
                    adapter,
                    dateTime);

            // The workflow wraps bootstrap, signing and readiness, and it reads submissions and
            // chain directly to decide which of them may run.
            PrroNativeLocalFiscalWorkflow workflow =
                new PrroNativeLocalFiscalWorkflow(
                    bootstrap,
                    orchestrator,
                    readinessService,
                    submissions,
                    chain);

            PrroNativePreparationRecoveryService preparationRecovery =
                new PrroNativePreparationRecoveryService(
                    chain,
                    submissions);

            PrroNativeOutcomeProjectionService outcomeProjection =
                new PrroNativeOutcomeProjectionService(
                    submissions,
                    chain,
                    shifts);

            // Startup recovery is layered: preparation recovery and outcome projection feed the
            // coordinator, which the runner pairs with the recovery journal. Diagnostics read that
            // same journal together with the workflow.
            PrroNativeStartupRecoveryCoordinator startupCoordinator =
                new PrroNativeStartupRecoveryCoordinator(
                    submissions,
                    chain,
                    preparationRecovery,
                    outcomeProjection);

            PrroNativeStartupRecoveryRunner startupRunner =
                new PrroNativeStartupRecoveryRunner(
                    startupCoordinator,
                    recoveryJournal);

            PrroNativeDiagnosticSnapshotService diagnostics =
                new PrroNativeDiagnosticSnapshotService(
                    workflow,
                    recoveryJournal);

            // The bundle exposes the resolved collaborators, not the raw arguments, so a caller
            // can see which defaults were chosen.
            return new PrroNativeLocalServiceBundle
            {
                Submissions = submissions,
                Chain = chain,
                Shifts = shifts,
                HeaderSnapshots = headerSnapshots,
                SigningEvidence = signing,
                SchemaTrust = schemaTrust,
                FiscalJobIdentity = jobIdentity,
                ProductMetadata = product,
                PaymentMappings = payments,
                TaxCatalog = tax,
                RecoveryJournal = recoveryJournal,
                PhysicalEvidence = physicalEvidence,
                PreparationBootstrap = bootstrap,
                Signing = orchestrator,
                Readiness = readinessService,
                LocalWorkflow = workflow,
                StartupRecovery = startupRunner,
                Diagnostics = diagnostics,
                HeaderProvider = header,
                FiscalSigner = kep,
                TaxStrategy = reviewedTax,
                TestSendAdapter = adapter,
                DateTimeWireProvider = dateTime
            };
        }
    }
}
