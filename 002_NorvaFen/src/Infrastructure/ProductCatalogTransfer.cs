/*
 * Plain data holders for moving products to and from a spreadsheet: the result of an export (file
 * path and product count), a preview of an import (row, error and change counts plus messages),
 * and the result of a confirmed import (counts and a backup file path).
 */
using System.Collections.Generic;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ProductExcelExportResult
    {
        public string FilePath { get; set; }
        public int ProductCount { get; set; }
    }

    public sealed class ProductExcelImportPreview
    {
        public int DataRowCount { get; set; }
        public int ErrorCount { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public int NewCategories { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so code that fills a preview can add messages
        /// without creating the list first.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }

    public sealed class ProductExcelImportResult
    {
        public int ImportedRows { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public string BackupFilePath { get; set; }
    }
}
