/*
 * Keeps a library of label templates as JSON files in two folders under a data directory, one for
 * saved templates and one for history. List reads every file to show its stored name and marks
 * unreadable files instead of failing. SaveCopy writes a copy under a fresh random file name. Read
 * loads an entry only when its file sits directly in one of the two library folders. Presets
 * builds four ready-made layouts by converting classic templates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Display combines the name, a marker for damaged files and the save time converted from UTC
    /// to local time.
    /// </summary>
    public sealed class LabelTemplateEntry { public string Name { get; internal set; } public string Path { get; internal set; } public DateTime SavedAt { get; internal set; } public bool IsValid { get; internal set; } public string Error { get; internal set; } public string Display { get { return Name + (IsValid ? "" : " — файл пошкоджено") + " · " + SavedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"); } } }
    public sealed class LabelTemplateLibrary
    {
        private readonly string _root;
        /// <summary>
        /// The root is made absolute once, so the folder comparison in Read works on full paths.
        /// </summary>
        public LabelTemplateLibrary(string dataDirectory = null) { _root = Path.GetFullPath(dataDirectory ?? AppPaths.DataDirectory); }
        public List<LabelTemplateEntry> List(bool history = false)
        {
            string folder = Path.Combine(_root, history ? "LabelTemplateHistory" : "LabelTemplates");
            if (!Directory.Exists(folder)) return new List<LabelTemplateEntry>();
            // A file that cannot be read keeps its file name as Name, stores the error message and
            // has IsValid false; entries are ordered newest first by last write time, and
            // subfolders are not searched.
            return Directory.GetFiles(folder, "*.json", SearchOption.TopDirectoryOnly).Select(path => { var e = new LabelTemplateEntry { Path = path, Name = Path.GetFileNameWithoutExtension(path), SavedAt = File.GetLastWriteTimeUtc(path) }; try { e.Name = LabelTemplateService.ReadExistingFile(path).Name; e.IsValid = true; } catch (Exception ex) { e.Error = ex.Message; } return e; }).OrderByDescending(entry => entry.SavedAt).ToList();
        }
        /// <summary>
        /// The template is cloned before saving, and the random 32-character file name keeps each
        /// copy from overwriting another.
        /// </summary>
        public string SaveCopy(LabelTemplate template) { string path = Path.Combine(Path.Combine(_root, "LabelTemplates"), Guid.NewGuid().ToString("N") + ".json"); new LabelTemplateService(path).Save(template.Clone()); return path; }
        public LabelTemplate Read(LabelTemplateEntry entry) {
            if (entry == null) throw new InvalidOperationException("Оберіть шаблон.");
            string full = Path.GetFullPath(entry.Path), folder = Path.GetDirectoryName(full);
            // The case-insensitive comparison admits only files directly inside either library
            // folder, so a path that resolves elsewhere, including into a subfolder, is refused.
            if (!string.Equals(folder, Path.Combine(_root, "LabelTemplates"), StringComparison.OrdinalIgnoreCase) && !string.Equals(folder, Path.Combine(_root, "LabelTemplateHistory"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Файл не належить бібліотеці шаблонів.");
            return LabelTemplateService.ReadExistingFile(full).Clone();
        }
        /// <summary>
        /// Each call builds new instances, so a caller can edit a preset without affecting later
        /// calls; the last preset drops the barcode and shows the SKU.
        /// </summary>
        public static List<LabelTemplate> Presets() { return new List<LabelTemplate> { LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Компактний 48 × 25 мм" }),
            LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Рулон 58 × 40 мм", WidthMm = 58, HeightMm = 40, PaperMode = LabelPaperMode.Roll, ShowBorder = false, NameFontSize = 12, PriceFontSize = 24, DetailsFontSize = 9 }),
            LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Великий 70 × 45 мм", WidthMm = 70, HeightMm = 45, NameFontSize = 14, PriceFontSize = 28, DetailsFontSize = 10 }),
            LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Без штрихкоду 48 × 25 мм", ShowBarcode = false, NameFontSize = 12, PriceFontSize = 22, ShowSku = true }) }; }
    }
}
