/*
 * Carries the outcome of a stock repair: the backup it took, how many products it corrected and
 * the largest absolute quantity among them.
 */
using System.Collections.Generic;
using NorvaFen.Infrastructure;

namespace NorvaFen.Models;

public sealed class StockRepairResult
{
    public BackupInfo Backup { get; set; }
    public int CorrectedProducts { get; set; }
    public decimal MaximumAbsoluteQuantity { get; set; }
}
