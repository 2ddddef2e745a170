/*
 * Holds prepared XML bytes and their identity for signing, and declares the record returned after
 * signing.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
	public sealed class PrroNativePreparedXmlLease : IDisposable
	{
		public long FiscalJobId { get; set; }
		public long StoreId { get; set; }
		public long FiscalProfileId { get; set; }
		public string SourceKind { get; set; }
		public long SourceId { get; set; }
		public string DocumentUid { get; set; }
		public int LocalNumber { get; set; }
		public int DocumentTypeCode { get; set; }
		public string FiscalNumber { get; set; }
		public string XmlSha256 { get; set; }
		public string PreviousXmlSha256 { get; set; }
		public byte[] XmlBytes { get; set; }
		/// <summary>
		/// Zeroes the buffer and then drops the reference, so a later ToArtifact call throws
		/// because the bytes are null.
		/// </summary>
		public void Dispose()
		{
			PrroTestCheckRequestMaterial.Zero(XmlBytes);
			XmlBytes = null;
		}
		public PrroFiscalXmlCoreArtifact ToArtifact()
		{
			if (XmlBytes == null || XmlBytes.Length == 0) throw new InvalidOperationException("Prepared XML lease is empty.");
			// The artifact gets its own copy of the bytes, so disposing the lease leaves that copy
			// untouched. Testing is fixed to true and Offline to false.
			return new PrroFiscalXmlCoreArtifact
			{
				XmlBytes = (byte[])XmlBytes.Clone(),
				XmlSha256 = XmlSha256,
				DocumentUid = DocumentUid,
				DocumentTypeCode = DocumentTypeCode,
				LocalNumber = LocalNumber,
				FiscalNumber = FiscalNumber,
				PreviousXmlSha256 = PreviousXmlSha256,
				Testing = true,
				Offline = false
			};
		}
	}

	public sealed class PrroNativeSigningResult
	{
		public long FiscalJobId { get; set; }
		public long FiscalProfileId { get; set; }
		public string XmlSha256 { get; set; }
		public string SignedContainerSha256 { get; set; }
		public string SignerCertificateIdentitySha256 { get; set; }
		public string Message { get; set; }
		public PrroNativeSubmissionSnapshot Submission { get; set; }
		public PrroFiscalXmlValidationReport Validation { get; set; }
	}
}
