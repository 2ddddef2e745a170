/*
 * Describes one printable column of a purchase document: its key, caption, relative width weight,
 * a function producing the cell text from a row, and whether it is printed.
 */
using System;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure;

public sealed class PurchasePrintColumn
{
    public string Key { get; set; }
    public string Caption { get; set; }
    public double Weight { get; set; }
    public Func<PurchasePrintRow, string> Value { get; set; }
    public bool Included { get; set; } = true;
}
