/*
 * Describes a receipt layout in millimetres. A template has a paper width, margin, header, item
 * and footer band heights, and a list of fields, each placed within one band. The Clone methods
 * make copies whose fields can be edited without changing the source template.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Models;


public sealed class ReceiptField
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ReceiptBand Band { get; set; }
    public ReceiptFieldKind Kind { get; set; }
    public double XMm { get; set; }
    public double YMm { get; set; }
    public double WidthMm { get; set; } = 20;
    public double HeightMm { get; set; } = 5;
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 9;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Wrap { get; set; } = true;
    public ReceiptAlignment Alignment { get; set; }
    public double StrokeMm { get; set; } = 0.2;
    /// <summary>
    /// A shallow copy is enough here because every member is a value type, an enum or an immutable
    /// string. The copy keeps the same Id.
    /// </summary>
    public ReceiptField Clone() => (ReceiptField)MemberwiseClone();
}

public sealed class ReceiptTemplate
{
    public int Version { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Новий товарний чек";
    public string LogoPngBase64 { get; set; } = "";
    public double WidthMm { get; set; } = 80;
    public double MarginMm { get; set; } = 2;
    public double HeaderHeightMm { get; set; } = 22;
    public double ItemHeightMm { get; set; } = 12;
    public double FooterHeightMm { get; set; } = 8;
    public List<ReceiptField> Fields { get; set; } = [];
    /// <summary>
    /// For example, 80 mm paper with 2 mm margins leaves 80 − 2×2 = 76 mm of content width.
    /// </summary>
    public double ContentWidthMm => WidthMm - 2 * MarginMm;
    /// <summary>
    /// Any band other than Header or Item uses the footer height.
    /// </summary>
    public double Height(ReceiptBand band) => band switch { ReceiptBand.Header => HeaderHeightMm, ReceiptBand.Item => ItemHeightMm, _ => FooterHeightMm };
    public ReceiptTemplate Clone()
    {
        var clone = (ReceiptTemplate)MemberwiseClone();
        // The field list is rebuilt from cloned fields, so moving a field in the clone leaves the
        // original unchanged. A null list stays null, null entries stay null, and the template Id
        // is copied unchanged.
        clone.Fields = Fields?.Select(x => x?.Clone()).ToList()!;
        return clone;
    }
}
