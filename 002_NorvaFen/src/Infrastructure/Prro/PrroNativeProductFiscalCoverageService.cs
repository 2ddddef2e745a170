/*
 * Checks whether each distinct product id has stored fiscal metadata that passes validation,
 * counting the ready ones and listing the rest as missing.
 */
using System;
using System.Collections.Generic;

namespace NorvaFen.Infrastructure.Prro
{
	public sealed class PrroNativeProductFiscalCoverage
	{
		public int RequestedCount { get; set; }
		public int ReadyCount { get; set; }
		public int MissingCount { get; set; }
		/// <summary>
		/// An empty request is never ready, even though nothing is missing.
		/// </summary>
		public bool IsReady { get { return RequestedCount > 0 && MissingCount == 0; } }
		public List<long> MissingProductIds { get; set; }
		public PrroNativeProductFiscalCoverage() { MissingProductIds = new List<long>(); }
	}

	public sealed class PrroNativeProductFiscalCoverageService
	{
		private readonly NorvaFen.Data.PrroNativeProductFiscalMetadataRepository _repository;
		public PrroNativeProductFiscalCoverageService(NorvaFen.Data.PrroNativeProductFiscalMetadataRepository repository)
		{
			_repository = repository ?? throw new ArgumentNullException("repository");
		}

		public PrroNativeProductFiscalCoverage Check(IEnumerable<long> productIds)
		{
			if (productIds == null) throw new ArgumentNullException("productIds");
			HashSet<long> unique = new HashSet<long>();
			var result = new PrroNativeProductFiscalCoverage();
			foreach (long id in productIds)
			{
				if (id <= 0L) throw new InvalidOperationException("Coverage input contains invalid ProductId.");
				// Duplicate ids are skipped before counting, so the input 5, 5, 7 gives
				// RequestedCount 2.
				if (!unique.Add(id)) continue;
				result.RequestedCount++;
				try
				{
					PrroNativeProductFiscalMetadata metadata = _repository.Get(id);
					if (metadata == null) { result.MissingProductIds.Add(id); continue; }
					PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(metadata);
					result.ReadyCount++;
				}
				catch { result.MissingProductIds.Add(id); }
			}
			// Each counted id ends up either ready or in the list, so RequestedCount always equals
			// ReadyCount plus MissingCount.
			result.MissingCount = result.MissingProductIds.Count;
			return result;
		}
	}
}
