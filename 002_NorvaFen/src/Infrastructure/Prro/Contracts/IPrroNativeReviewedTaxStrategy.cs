/*
 * Contract for a named tax strategy, which may be unconfigured, that turns a native tax
 * definition, a turnover and a row number into one receipt tax row.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure.Prro
{
    public interface IPrroNativeReviewedTaxStrategy
    {
        bool IsConfigured { get; }
        string StrategyId { get; }
        PrroFiscalReceiptTax Calculate(PrroNativeTaxDefinition definition, decimal turnover, int rowNumber);
    }
}
