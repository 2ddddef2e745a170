/*
 * Holds the outcomes of fiscal XML checks as plain data. One type records schema validation and
 * its schema identity. The other is a report that combines flags for hash, parsing, identity,
 * schema and document completeness with the document's identifying fields. Neither type contains
 * logic, and both collect messages in Errors lists that start empty.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Schema;
using FormatException = System.FormatException;

namespace NorvaFen.Infrastructure.Prro
{
    public sealed class PrroFiscalXmlSchemaValidationResult
    {
        public bool IsConfigured { get; set; }
        public bool IsTrustedSourceVerified { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Starts empty, so messages can be added without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
        public string SchemaId { get; set; }
        public string SchemaPath { get; set; }
        public string SchemaSha256 { get; set; }
        public string Message { get; set; }
    }

    public sealed class PrroFiscalXmlValidationReport
    {
        public bool ExactByteHashVerified { get; set; }
        public bool SecureXmlParsed { get; set; }
        public bool CoreIdentityVerified { get; set; }
        public bool SchemaConfigured { get; set; }
        public bool SchemaTrusted { get; set; }
        public bool SchemaValid { get; set; }
        public bool CompleteDocumentRequired { get; set; }
        public bool DocumentShapeComplete { get; set; }
        /// <summary>
        /// A plain settable flag; nothing in these types derives it from the other flags.
        /// </summary>
        public bool ReadyForSigning { get; set; }
        public string XmlSha256 { get; set; }
        public string FiscalNumber { get; set; }
        public int? LocalNumber { get; set; }
        public int? DocumentTypeCode { get; set; }
        public string DocumentUid { get; set; }
        public string SchemaId { get; set; }
        public string SchemaPath { get; set; }
        public string SchemaSha256 { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public string Message { get; set; }
    }
}
