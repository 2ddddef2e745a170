/*
 * Holds a label template being edited together with its undo/redo history. The incoming template
 * is converted to graphical form, and the history is seeded with that copy. Move and Resize change
 * the selected element in place without recording anything, so the caller must follow a drag with
 * Commit, or with CancelEdit to take the last committed state back. Duplicate, Remove, ChangeOrder
 * and Replace commit for themselves.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Web.Script.Serialization; using NorvaFen.Models;
namespace NorvaFen.Infrastructure {
 public sealed class LabelLayoutEditorState {
  readonly LayoutHistory<LabelTemplate> _history;
  public LabelTemplate Template {get;private set;}
  public string? SelectedId{get;set;}
  /// <summary>
  /// The selection is resolved by id on every access, so it becomes null once that element is gone.
  /// </summary>
  public LabelLayoutElement? Selected=>Template.Elements.FirstOrDefault(e=>e.Id==SelectedId);
  public bool CanUndo=>_history.CanUndo;public bool CanRedo=>_history.CanRedo;
  /// <summary>
  /// The history gets Clone as its copy function and Same as its equality test.
  /// </summary>
  public LabelLayoutEditorState(LabelTemplate template){Template=LabelLayoutService.ToGraphical(template);_history=new LayoutHistory<LabelTemplate>(Template,x=>x.Clone(),Same);}
  public void Commit(){_history.Commit(Template);}public void CancelEdit(){Template=_history.Cancel();}
  /// <summary>
  /// The selection is cleared because its id may not exist in the new template.
  /// </summary>
  public void Replace(LabelTemplate template){Template=LabelLayoutService.ToGraphical(template);Commit();SelectedId=null;}
  public void Undo(){if(!CanUndo)return;Template=_history.Undo();}public void Redo(){if(!CanRedo)return;Template=_history.Redo();}
  /// <summary>
  /// Each axis is limited by the template size minus the element size, and is passed to
  /// LayoutGeometry.Move.
  /// </summary>
  public void Move(double x,double y,bool snap){var selected=Selected;if(selected==null)return;selected.XMm=LayoutGeometry.Move(x,Template.WidthMm-selected.WidthMm,snap);selected.YMm=LayoutGeometry.Move(y,Template.HeightMm-selected.HeightMm,snap);}
  public void Resize(double width,double height,bool snap){var selected=Selected;if(selected==null)return;selected.WidthMm=LayoutGeometry.Resize(width,Template.WidthMm-selected.XMm,1,snap);selected.HeightMm=LayoutGeometry.Resize(height,Template.HeightMm-selected.YMm,0.2,snap);}
  /// <summary>
  /// The copy is shifted 1 mm right and down without snapping, still bounded by the template, and
  /// only then committed. This makes the copy and its offset a single undo step.
  /// </summary>
  public void Duplicate(){if(Selected==null)return;if(Template.Elements.Count>=40)throw new InvalidOperationException("До 40 елементів у макеті.");var copy=Selected.Clone();copy.Id=Guid.NewGuid().ToString("N");Template.Elements.Add(copy);SelectedId=copy.Id;Move(copy.XMm+1,copy.YMm+1,false);Commit();}
  public void Remove(){var selected=Selected;if(selected==null)return;Template.Elements.Remove(selected);SelectedId=null;Commit();}
  /// <summary>
  /// The target index is clamped to the list. For example, moving the first element with direction
  /// -1 gives index 0 and leaves the order unchanged, but still commits.
  /// </summary>
  public void ChangeOrder(int direction){var selected=Selected;if(selected==null)return;var from=Template.Elements.IndexOf(selected);var to=Math.Max(0,Math.Min(Template.Elements.Count-1,from+direction));Template.Elements.RemoveAt(from);Template.Elements.Insert(to,selected);Commit();}
  /// <summary>
  /// Two templates count as the same when their JSON serializations match as strings.
  /// </summary>
  static bool Same(LabelTemplate a,LabelTemplate b){var serializer=new JavaScriptSerializer();return serializer.Serialize(a)==serializer.Serialize(b);}
 }
}
