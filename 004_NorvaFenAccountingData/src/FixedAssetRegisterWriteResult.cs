/*
 * Carries four settable values from a fixed-asset register write: a SHA-256 text, a movement count
 * and two signed minor-unit deltas.
 */
using Microsoft.Data.Sqlite;
using NorvaFen.Accounting.Core;
using NorvaFen.Accounting.Integration;

namespace NorvaFen.Accounting.Data;
public sealed class FixedAssetRegisterWriteResult { public string ProjectionSha256 { get; set; } public int MovementCount { get; set; } public long GrossDeltaMinor { get; set; } public long AccumulatedDeltaMinor { get; set; } }
