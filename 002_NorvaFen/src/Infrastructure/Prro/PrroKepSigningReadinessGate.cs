/*
 * Holds the identity data used before KEP/IIT signing and the rules for comparing it. A database
 * resolver reads one enabled profile row and its legal entity, and it checks the entity type and
 * fiscal number as it reads. The tax id is only trimmed at that stage. Match later takes that
 * profile together with a certificate identity, checks the stored tax id, and compares it with the
 * certificate field chosen by entity type. It returns a result whose tax ids appear only in masked
 * form. The snapshot class is a plain property bag for status reporting.
 */
using System;
using System.Text;
using Microsoft.Data.Sqlite;

namespace NorvaFen.Infrastructure.Prro
{
    /// <summary>
    /// Real operational profile identity for KEP/IIT preflight.
    /// </summary>
    public sealed class PrroOperationalNativeProfileIdentity
    {
        public long FiscalProfileId { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string EntityType { get; set; }
        public string TaxId { get; set; }
        public string FiscalNumber { get; set; }

        /// <summary>
        /// All properties are values or immutable strings, so the copy shares no mutable state with
        /// the source.
        /// </summary>
        public PrroOperationalNativeProfileIdentity Clone()
        {
            return new PrroOperationalNativeProfileIdentity
            {
                FiscalProfileId = FiscalProfileId,
                LegalEntityId = LegalEntityId,
                LegalEntityName = LegalEntityName,
                EntityType = EntityType,
                TaxId = TaxId,
                FiscalNumber = FiscalNumber
            };
        }
    }

    /// <summary>
    /// Implements both resolver interfaces with one query, so the fiscal-number lookup and the
    /// full-profile lookup apply the same filters and validation.
    /// </summary>
    public sealed class DatabasePrroFiscalNumberResolver
        : IPrroOperationalProfileIdentityResolver
        , IPrroFiscalNumberResolver
    {
        /// <summary>
        /// Delegates to the full lookup, so an invalid entity type throws here too, even though
        /// only the fiscal number is returned.
        /// </summary>
        public string ResolveOperationalNativeFiscalNumber(long fiscalProfileId)
        {
            return ResolveOperationalNativeProfile(fiscalProfileId).FiscalNumber;
        }

        /// <summary>
        /// Only an enabled NorvaFenPRRO profile whose legal entity is active is returned. Any other
        /// row reads as not found and throws.
        /// </summary>
        public PrroOperationalNativeProfileIdentity ResolveOperationalNativeProfile(long fiscalProfileId)
        {
            // Ids of zero or below are rejected before any connection is opened.
            if (fiscalProfileId <= 0)
            {
                throw new ArgumentOutOfRangeException("fiscalProfileId");
            }
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // COALESCE turns NULL columns into '', so GetString never meets a null value. The
                // validators below then reject the empty entity type or fiscal number. An empty
                // name or tax id is still returned as it stands.
                command.CommandText =
"SELECT fp.id,fp.legal_entity_id,COALESCE(le.name,''),COALESCE(le.entity_type,''),\r\n" +
"       COALESCE(le.tax_id,''),COALESCE(fp.fiscal_number,'')\r\n" +
"FROM fiscal_profiles fp\r\n" +
"JOIN legal_entities le ON le.id=fp.legal_entity_id\r\n" +
"WHERE fp.id=@id AND fp.provider_type='NorvaFenPRRO' AND fp.is_enabled=1 AND le.is_active=1\r\n" +
"LIMIT 1;";
                command.Parameters.AddWithValue("@id", fiscalProfileId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // LIMIT 1 together with a single Read means that only the first matching row
                    // is used.
                    if (!reader.Read())
                    {
                        throw new InvalidOperationException("Active native PRRO profile #" + fiscalProfileId + " was not found.");
                    }
                    // Entity type and fiscal number are validated while the object is being built,
                    // so a bad value throws instead of returning a partly valid profile. The tax
                    // id is only trimmed here and is validated later by Match.
                    return new PrroOperationalNativeProfileIdentity
                    {
                        FiscalProfileId = reader.GetInt64(0),
                        LegalEntityId = reader.GetInt64(1),
                        LegalEntityName = reader.GetString(2),
                        EntityType = ValidateEntityType(reader.GetString(3)),
                        TaxId = (reader.GetString(4) ?? string.Empty).Trim(),
                        FiscalNumber = ValidateFiscalNumber(reader.GetString(5), fiscalProfileId)
                    };
                }
            }
        }

        /// <summary>
        /// Trims the value and then requires 1 to 32 ASCII digits. For example, " 4000123456 "
        /// returns "4000123456", while "40-001" or a 33-digit value throws.
        /// </summary>
        internal static string ValidateFiscalNumber(string value, long profileId)
        {
            string number = (value ?? string.Empty).Trim();
            if (number.Length == 0)
            {
                throw new InvalidOperationException("Native PRRO profile #" + profileId + " has no fiscal number.");
            }
            if (number.Length > 32)
            {
                throw new InvalidOperationException("Native PRRO fiscal number is unexpectedly long.");
            }
            for (int i = 0; i < number.Length; i++)
            {
                if (number[i] < '0' || number[i] > '9')
                {
                    throw new InvalidOperationException("Native PRRO fiscal number must contain digits only before IIT signing.");
                }
            }
            return number;
        }

        /// <summary>
        /// The tax id must be 1 to 20 ASCII digits after trimming, and it is checked before the
        /// entity type. An invalid type therefore throws even when the tax id is fine.
        /// </summary>
        internal static string ValidateExpectedTaxId(string value, string entityType)
        {
            string taxId = (value ?? string.Empty).Trim();
            if (taxId.Length == 0)
            {
                throw new InvalidOperationException("The PRRO legal entity has no tax_id. Fill the FOP RNOKPP / legal-entity EDRPOU before KEP arm.");
            }
            if (taxId.Length > 20)
            {
                throw new InvalidOperationException("The PRRO legal-entity tax_id is unexpectedly long.");
            }
            for (int i = 0; i < taxId.Length; i++)
            {
                if (taxId[i] < '0' || taxId[i] > '9')
                {
                    throw new InvalidOperationException("The PRRO legal-entity tax_id must contain digits only for strict KEP identity matching.");
                }
            }
            ValidateEntityType(entityType);
            return taxId;
        }

        /// <summary>
        /// The match is exact and case-sensitive after trimming: " FOP " returns "FOP" but "fop"
        /// throws. The returned literal gives callers a canonical value to compare against.
        /// </summary>
        internal static string ValidateEntityType(string value)
        {
            string entityType = (value ?? string.Empty).Trim();
            if (string.Equals(entityType, "FOP", StringComparison.Ordinal)) return "FOP";
            if (string.Equals(entityType, "LegalEntity", StringComparison.Ordinal)) return "LegalEntity";
            throw new InvalidOperationException("Unsupported PRRO legal entity type: " + (entityType.Length == 0 ? "<empty>" : entityType) + ".");
        }
    }

    /// <summary>Immutable result of comparing the stored organization/FOP identity with IIT certificate OwnerInfo.</summary>
    public sealed class PrroIitEusignIdentityMatchResult
    {
        public bool Matched { get; set; }
        public string ExpectedField { get; set; }
        public string MatchedCertificateField { get; set; }
        public string ExpectedTaxIdMasked { get; set; }
        public string CertificateTaxIdMasked { get; set; }
        public string Message { get; set; }
    }

    public static class PrroIitEusignIdentityPolicy
    {
        /// <summary>
        /// Throws only for a null profile or invalid stored profile data. Every problem on the
        /// certificate side returns a result with Matched false and an explaining message.
        /// </summary>
        public static PrroIitEusignIdentityMatchResult Match(
            PrroOperationalNativeProfileIdentity profile,
            PrroIitEusignCertificateIdentity certificate)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            string entityType = DatabasePrroFiscalNumberResolver.ValidateEntityType(profile.EntityType);
            string expected = DatabasePrroFiscalNumberResolver.ValidateExpectedTaxId(profile.TaxId, entityType);
            // The masked expected value and the field name are set before any early return, so
            // every returned result carries them.
            PrroIitEusignIdentityMatchResult result = new PrroIitEusignIdentityMatchResult
            {
                ExpectedTaxIdMasked = Mask(expected),
                ExpectedField = entityType == "FOP" ? "subjDRFOCode" : "subjEDRPOUCode"
            };
            if (certificate == null || !certificate.Filled)
            {
                result.Message = "IIT did not return a filled certificate-owner identity.";
                return result;
            }
            if (string.IsNullOrWhiteSpace(certificate.Serial))
            {
                result.Message = "Selected KEP certificate has no serial number in IIT owner info.";
                return result;
            }

            // For "FOP" the DRFO code is compared, and for any other valid type the EDRPOU code. A
            // code holding any non-digit normalizes to empty, so it is reported as missing rather
            // than as a mismatch.
            string actual = NormalizeCertificateTaxId(entityType == "FOP" ? certificate.DrfoCode : certificate.EdrpouCode);
            result.CertificateTaxIdMasked = Mask(actual);
            result.MatchedCertificateField = result.ExpectedField;
            if (actual.Length == 0)
            {
                result.Message = "Selected KEP certificate has no " + result.ExpectedField + " required for strict " + entityType + " matching.";
                return result;
            }
            // The comparison is ordinal with no numeric conversion, so "0123" and "123" do not
            // match.
            result.Matched = string.Equals(expected, actual, StringComparison.Ordinal);
            result.Message = result.Matched
                ? "KEP owner identity matches the selected " + entityType + " by " + result.ExpectedField + "."
                : "KEP owner identity mismatch: expected " + result.ExpectedTaxIdMasked + " in " + result.ExpectedField + ", certificate returned " + (string.IsNullOrWhiteSpace(result.CertificateTaxIdMasked) ? "<empty>" : result.CertificateTaxIdMasked) + ".";
            return result;
        }

        private static string NormalizeCertificateTaxId(string value)
        {
            string raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return string.Empty;
            }
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i] < '0' || raw[i] > '9')
                {
                    return string.Empty;
                }
            }
            return raw;
        }

        /// <summary>
        /// Keeps only the last four characters visible. "1234567890" becomes "******7890", "123"
        /// becomes "***", and blank input gives an empty string.
        /// </summary>
        internal static string Mask(string value)
        {
            string raw = (value ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                return string.Empty;
            }
            if (raw.Length <= 4)
            {
                return new string('*', raw.Length);
            }
            return new string('*', raw.Length - 4) + raw.Substring(raw.Length - 4);
        }
    }

    /// <summary>Masked status snapshot. It intentionally never contains certificate PIN material.</summary>
    public sealed class PrroIitEusignArmSnapshot
    {
        public bool IsArmed { get; set; }
        public bool IdentityVerified { get; set; }
        public bool LocalSmokeTestPassed { get; set; }
        /// <summary>
        /// The nullable profile id and times let a snapshot of an unarmed state leave these values
        /// unset.
        /// </summary>
        public long? FiscalProfileId { get; set; }
        public DateTime? ArmedAtUtc { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string BackendId { get; set; }
        public string ExpectedTaxIdMasked { get; set; }
        public string CertificateTaxIdMasked { get; set; }
        public string MatchedCertificateField { get; set; }
        public string CertificateSubject { get; set; }
        public string CertificateIssuerCN { get; set; }
        public string CertificateSerial { get; set; }
        public string CertificateIdentitySha256 { get; set; }
        public string LoadedLibraryPath { get; set; }
        public string LibraryFileVersion { get; set; }
        public string LibrarySha256 { get; set; }
        public string Message { get; set; }
    }
}
