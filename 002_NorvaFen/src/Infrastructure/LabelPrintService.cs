using System;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>Price labels: which code a label's barcode carries.</summary>
    public sealed partial class LabelPrintService
    {
        /// <summary>
        /// The internal code (digits only) by default; with the manufacturer source, the chosen
        /// manufacturer barcode exactly as stored, which must be one of the product's barcodes.
        /// </summary>
        public static string BarcodeValue(LabelPrintItem item, LabelTemplate template)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (template != null && template.BarcodeSource == LabelBarcodeSource.Manufacturer)
            {
                string barcode = item.ManufacturerBarcode;
                if (string.IsNullOrEmpty(barcode) || item.Barcodes == null || !item.Barcodes.Contains(barcode, StringComparer.Ordinal))
                    throw new InvalidOperationException(LocalizationService.T("Штрихкод виробника не належить товару") + ": " + item.Name);
                return barcode;
            }
            string code = (item.InternalCode ?? string.Empty).Trim();
            if (code.Length == 0 || !code.All(char.IsDigit))
                throw new InvalidOperationException(LocalizationService.T("Внутрішній код для штрихкоду має складатися з цифр") + ": " + item.Name);
            return code;
        }
    }
}
