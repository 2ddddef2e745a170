/*
 * Holds one receipt template being edited and records committed versions for undo and redo. The
 * constructor validates the given template and works on a clone, and the history compares versions
 * by their JSON serialization. Move and Resize change the selected field in place without
 * committing, so the caller must either commit or cancel back to the last committed version. Add,
 * Duplicate, Remove and ChangeOrder commit themselves.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class ReceiptLayoutEditorState
    {
        private readonly LayoutHistory<ReceiptTemplate> _history;
        public ReceiptTemplate Template { get; private set; }
        public string SelectedId { get; set; }
        /// <summary>
        /// Looked up by id on each access; it is null when nothing is selected or the id no longer
        /// exists.
        /// </summary>
        public ReceiptField Selected { get { return Template.Fields.FirstOrDefault(x => x.Id == SelectedId); } }
        public bool CanUndo { get { return _history.CanUndo; } }
        public bool CanRedo { get { return _history.CanRedo; } }

        public ReceiptLayoutEditorState(ReceiptTemplate template)
        {
            ReceiptTemplateSchema.Validate(template);
            Template = template.Clone();
            var serializer = new JavaScriptSerializer();
            _history = new LayoutHistory<ReceiptTemplate>(Template, x => x.Clone(),
                (a, b) => serializer.Serialize(a) == serializer.Serialize(b));
        }
        public void Commit() { _history.Commit(Template); }
        public void CancelEdit() { Template = _history.Cancel(); }
        /// <summary>
        /// Undo and Redo replace Template with the history's version and clear the selection.
        /// </summary>
        public void Undo() { Template = _history.Undo(); SelectedId = null; }
        public void Redo() { Template = _history.Redo(); SelectedId = null; }

        public void Move(double x, double y, bool snap)
        {
            var item = Selected; if (item == null) return;
            // Position is bounded by the space left for the field: content width minus its width
            // horizontally, and its band's height minus its height vertically.
            item.XMm = LayoutGeometry.Move(x, Template.ContentWidthMm - item.WidthMm, snap);
            item.YMm = LayoutGeometry.Move(y, Template.Height(item.Band) - item.HeightMm, snap);
        }
        public void Resize(double w, double h, bool snap)
        {
            var item = Selected; if (item == null) return;
            // Size is bounded by the space from the field's origin to the content width or to the
            // band height.
            item.WidthMm = LayoutGeometry.Resize(w, Template.ContentWidthMm - item.XMm, 1, snap);
            item.HeightMm = LayoutGeometry.Resize(h, Template.Height(item.Band) - item.YMm, .2, snap);
        }
        public void Add(ReceiptBand band, ReceiptFieldKind kind)
        {
            // A template holds at most 60 fields; Add and Duplicate throw at the limit before
            // changing anything.
            if (Template.Fields.Count >= 60) throw new InvalidOperationException("До 60 елементів у шаблоні.");
            var f = new ReceiptField { Band = band, Kind = kind, WidthMm = Math.Min(30, Template.ContentWidthMm),
                HeightMm = Math.Min(5, Template.Height(band)), Text = kind == ReceiptFieldKind.Text ? "Текст" : "" };
            Template.Fields.Add(f); SelectedId = f.Id; Commit();
        }
        public void Duplicate()
        {
            if (Selected == null) return;
            if (Template.Fields.Count >= 60) throw new InvalidOperationException("До 60 елементів у шаблоні.");
            var f = Selected.Clone(); f.Id = Guid.NewGuid().ToString("N");
            // The copy gets a new id and is shifted 1 mm right and down through Move, so the shift
            // is clamped like a drag.
            Template.Fields.Add(f); SelectedId = f.Id; Move(f.XMm + 1, f.YMm + 1, false); Commit();
        }
        public void Remove()
        {
            if (Selected == null) return;
            Template.Fields.Remove(Selected); SelectedId = null;
            // Removing the last logo field also clears the stored logo image.
            if (!Template.Fields.Any(f => f.Kind == ReceiptFieldKind.Logo)) Template.LogoPngBase64 = "";
            Commit();
        }
        public void ChangeOrder(int direction)
        {
            var item = Selected; if (item == null) return;
            int oldIndex = Template.Fields.IndexOf(item);
            // The target index is clamped to the list: with 3 fields, index 1 and direction +5
            // gives min(2, 6) = 2. At either end the field stays put, but Commit still runs.
            int newIndex = Math.Max(0, Math.Min(Template.Fields.Count - 1, oldIndex + direction));
            Template.Fields.RemoveAt(oldIndex); Template.Fields.Insert(newIndex, item); Commit();
        }
    }
}
