/*
 * Declares the input and output records of document preparation. The request carries the durable
 * job identity, header template, a sale or a return, optional explicit taxes and the shift
 * snapshot. The result reports status, local number, hashes, the validation report, and the chain
 * and submission state.
 */
using System;
using System.Collections.Generic;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
	public sealed class PrroNativePreparationRequest
	{
		public long FiscalJobId { get; set; }
		public long StoreId { get; set; }
		public long FiscalProfileId { get; set; }
		public string SourceKind { get; set; }
		public long SourceId { get; set; }
		public Guid DocumentUid { get; set; }
		public DateTime DocumentLocalTime { get; set; }
		public PrroFiscalXmlCoreHeader HeaderTemplate { get; set; }
		public Sale Sale { get; set; }
		public SaleReturn Return { get; set; }
		public IList<PrroFiscalReceiptTax> ExplicitTaxes { get; set; }
		public PrroNativeShiftSnapshot Shift { get; set; }
	}

	public sealed class PrroNativePreparationResult
	{
		public string Status { get; set; }
		public string Message { get; set; }
		public long FiscalJobId { get; set; }
		public long FiscalProfileId { get; set; }
		/// <summary>
		/// Nullable, so a result can carry no local number.
		/// </summary>
		public int? LocalNumber { get; set; }
		public string PreviousXmlSha256 { get; set; }
		public string XmlSha256 { get; set; }
		public PrroFiscalXmlValidationReport Validation { get; set; }
		public PrroNativeChainReservation ChainReservation { get; set; }
		public PrroNativeSubmissionSnapshot Submission { get; set; }
		/// <summary>
		/// Ordinal, case-sensitive match, so only the exact text Prepared counts; a null status is
		/// not prepared.
		/// </summary>
		public bool IsPrepared { get { return string.Equals(Status, "Prepared", StringComparison.Ordinal); } }
	}
}
