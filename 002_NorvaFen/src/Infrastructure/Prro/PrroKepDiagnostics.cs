/*
 * Reads enabled native PRRO fiscal profiles of active legal entities from SQLite, checks each
 * profile's public identity data, and formats a chosen profile, a native library probe and an arm
 * snapshot into a plain-text diagnostic report. LoadActiveNativeProfiles builds rows whose
 * IdentityReady flag and status text come from the resolver's validation calls. CanArm combines
 * that flag with the probe's usable-boundary flag and a permission bit. BuildDiagnosticReport only
 * formats the values passed in and writes a placeholder for any input that is null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// One display row per fiscal profile. Only the masked tax id is stored here, so the raw value
    /// never reaches the UI or the report.
    /// </summary>
    public sealed class PrroKepDiagnosticsProfileRow
    {
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string? LegalEntityName { get; set; }
        public string? EntityType { get; set; }
        public string? FiscalNumber { get; set; }
        public string? TaxIdMasked { get; set; }
        public bool IdentityReady { get; set; }
        public string? IdentityStatus { get; set; }
        /// <summary>
        /// Example: id 7 with a blank name gives "#7 · Без назви".
        /// </summary>
        public string ProfileDisplay => "#" + FiscalProfileId + " · " + (string.IsNullOrWhiteSpace(LegalEntityName) ? "Без назви" : LegalEntityName);
        /// <summary>
        /// Only the codes "FOP" and "LegalEntity" get Ukrainian labels. Any other value is shown as
        /// it is, and null shows as empty.
        /// </summary>
        public string EntityTypeDisplay => EntityType == "FOP" ? "ФОП" : EntityType == "LegalEntity" ? "Юр. особа" : EntityType ?? string.Empty;
        public string ReadyDisplay => IdentityReady ? "Готовий" : "Потрібні дані";
    }

    public sealed class PrroKepDiagnosticsService
    {
        /// <summary>
        /// Each row's readiness is decided while reading: the first failing validation marks the
        /// row not ready and stores that exception's message as its status.
        /// </summary>
        public List<PrroKepDiagnosticsProfileRow> LoadActiveNativeProfiles()
        {
            var result = new List<PrroKepDiagnosticsProfileRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // COALESCE turns null columns into empty strings, so the GetString calls below
                // never meet DBNull. Ordering by name, ignoring case, and then by id keeps
                // entities with the same name in a stable order.
                command.CommandText =
@"SELECT fp.id,fp.legal_entity_id,COALESCE(le.name,''),COALESCE(le.entity_type,''),
       COALESCE(le.tax_id,''),COALESCE(fp.fiscal_number,'')
FROM fiscal_profiles fp
JOIN legal_entities le ON le.id=fp.legal_entity_id
WHERE fp.provider_type='NorvaFenPRRO' AND fp.is_enabled=1 AND le.is_active=1
ORDER BY le.name COLLATE NOCASE,fp.id;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var id = reader.GetInt64(0);
                        var entity = reader.GetString(3);
                        // Trimming happens before validation, so surrounding whitespace in the
                        // stored tax id or fiscal number does not fail a check.
                        string tax = (reader.GetString(4) ?? string.Empty).Trim();
                        string fiscal = (reader.GetString(5) ?? string.Empty).Trim();
                        // Rows start as ready and are downgraded only if a validation throws.
                        var ready = true; var status = "Публічні дані профілю готові до перевірки КЕП.";
                        // The checks run in order: entity type, then tax id for that type, then
                        // fiscal number. Only the first failure is reported.
                        try { DatabasePrroFiscalNumberResolver.ValidateEntityType(entity); DatabasePrroFiscalNumberResolver.ValidateExpectedTaxId(tax, entity); DatabasePrroFiscalNumberResolver.ValidateFiscalNumber(fiscal, id); }
                        catch (Exception ex) { ready = false; status = ex.Message; }
                        result.Add(new PrroKepDiagnosticsProfileRow
                        {
                            FiscalProfileId = id,
                            LegalEntityId = reader.GetInt64(1),
                            LegalEntityName = reader.GetString(2),
                            EntityType = entity,
                            FiscalNumber = fiscal,
                            TaxIdMasked = PrroIitEusignIdentityPolicy.Mask(tax),
                            IdentityReady = ready,
                            IdentityStatus = status
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false if the permission is missing, if either object is null, if the profile is
        /// not ready or if the probe boundary is unusable.
        /// </summary>
        public static bool CanArm(PrroKepDiagnosticsProfileRow? profile, PrroIitEusignNativeProbe? probe, bool hasManagePermission) => hasManagePermission && profile != null && profile.IdentityReady && probe != null && probe.IsUsableBoundary;

        /// <summary>
        /// The report has three sections: profile, library probe and KEP session. Every free-text
        /// value goes through Safe so it stays on a single key=value line.
        /// </summary>
        public static string BuildDiagnosticReport(PrroKepDiagnosticsProfileRow? profile, PrroIitEusignNativeProbe? probe, PrroIitEusignArmSnapshot? snapshot)
        {
            var sb = new StringBuilder();
            sb.AppendLine("NorvaFen Native PRRO v0.33 — KEP diagnostics");
            // The generation stamp uses local time, while the snapshot timestamps below are
            // printed as they are held, in round-trip format.
            sb.AppendLine("GeneratedLocal=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("DpsNetworkCall=None");
            sb.AppendLine();
            sb.AppendLine("[PROFILE]");
            if (profile == null) sb.AppendLine("Selected=<none>"); else
            {
                sb.AppendLine("FiscalProfileId=" + profile.FiscalProfileId);
                sb.AppendLine("LegalEntityId=" + profile.LegalEntityId);
                sb.AppendLine("LegalEntityName=" + Safe(profile.LegalEntityName));
                sb.AppendLine("EntityType=" + Safe(profile.EntityType));
                sb.AppendLine("FiscalNumber=" + Safe(profile.FiscalNumber));
                sb.AppendLine("TaxIdMasked=" + Safe(profile.TaxIdMasked));
                sb.AppendLine("IdentityReady=" + profile.IdentityReady);
                sb.AppendLine("IdentityStatus=" + Safe(profile.IdentityStatus));
            }
            sb.AppendLine();
            sb.AppendLine("[IIT_DLL]");
            if (probe == null) sb.AppendLine("Probe=<not-run>"); else
            {
                sb.AppendLine("ProcessIsX86=" + probe.ProcessIsX86);
                sb.AppendLine("LibraryLoadable=" + probe.LibraryLoadable);
                sb.AppendLine("RequiredExportsPresent=" + probe.RequiredExportsPresent);
                sb.AppendLine("LibraryPathKnown=" + probe.LibraryPathKnown);
                sb.AppendLine("AppLocalLibraryRejected=" + probe.AppLocalLibraryRejected);
                sb.AppendLine("LoadedLibraryPath=" + Safe(probe.LoadedLibraryPath));
                sb.AppendLine("FileVersion=" + Safe(probe.FileVersion));
                sb.AppendLine("FileSha256=" + Safe(probe.FileSha256));
                sb.AppendLine("MissingExports=" + Safe(probe.MissingExports));
                sb.AppendLine("IsUsableBoundary=" + probe.IsUsableBoundary);
                sb.AppendLine("Message=" + Safe(probe.Message));
            }
            sb.AppendLine();
            sb.AppendLine("[KEP_SESSION]");
            if (snapshot == null) sb.AppendLine("Snapshot=<none>"); else
            {
                sb.AppendLine("BackendId=" + Safe(snapshot.BackendId));
                sb.AppendLine("IsArmed=" + snapshot.IsArmed);
                sb.AppendLine("IdentityVerified=" + snapshot.IdentityVerified);
                sb.AppendLine("LocalSmokeTestPassed=" + snapshot.LocalSmokeTestPassed);
                // A null profile id prints as an empty value, not a placeholder.
                sb.AppendLine("FiscalProfileId=" + (snapshot.FiscalProfileId?.ToString() ?? string.Empty));
                sb.AppendLine("ArmedAtUtc=" + Date(snapshot.ArmedAtUtc));
                sb.AppendLine("ExpiresAtUtc=" + Date(snapshot.ExpiresAtUtc));
                sb.AppendLine("ExpectedTaxIdMasked=" + Safe(snapshot.ExpectedTaxIdMasked));
                sb.AppendLine("CertificateTaxIdMasked=" + Safe(snapshot.CertificateTaxIdMasked));
                sb.AppendLine("MatchedCertificateField=" + Safe(snapshot.MatchedCertificateField));
                sb.AppendLine("CertificateSubject=" + Safe(snapshot.CertificateSubject));
                sb.AppendLine("CertificateIssuerCN=" + Safe(snapshot.CertificateIssuerCN));
                sb.AppendLine("CertificateSerial=" + Safe(snapshot.CertificateSerial));
                sb.AppendLine("CertificateIdentitySha256=" + Safe(snapshot.CertificateIdentitySha256));
                sb.AppendLine("LoadedLibraryPath=" + Safe(snapshot.LoadedLibraryPath));
                sb.AppendLine("LibraryFileVersion=" + Safe(snapshot.LibraryFileVersion));
                sb.AppendLine("LibrarySha256=" + Safe(snapshot.LibrarySha256));
                sb.AppendLine("Message=" + Safe(snapshot.Message));
            }
            sb.AppendLine();
            // These closing lines are constants and are written the same way whatever the inputs
            // are.
            sb.AppendLine("PrivateKeyBytesPersisted=False");
            sb.AppendLine("PinOrPasswordPersisted=False");
            sb.AppendLine("LastChkCalled=False");
            sb.AppendLine("StatusRroCalled=False");
            sb.AppendLine("SendChkCalled=False");
            return sb.ToString();
        }
        /// <summary>
        /// Replaces CR and LF with spaces and trims, so a multi-line message cannot break the
        /// line-oriented layout. Null becomes empty.
        /// </summary>
        private static string Safe(string? value) => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        /// <summary>
        /// The "o" round-trip format keeps full precision and any UTC marker. Null becomes empty.
        /// </summary>
        private static string Date(DateTime? value) => value?.ToString("o") ?? string.Empty;
    }
}
