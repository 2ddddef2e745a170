/*
 * A Grid that shows a master and a detail element side by side with a draggable splitter between
 * them, and stacks them top over bottom when its width drops below 660 pixels. The master column's
 * share of the width is read on construction from a text file for the given key and user, limited
 * to 0.25–0.75, and written back after each drag in the side-by-side layout. Configure rebuilds
 * the row or column definitions and moves the three children into their cells. The SizeChanged
 * handler calls it only when the stacked state flips, so the remembered share survives resizing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NorvaFen.Infrastructure;
namespace NorvaFen.Views{
/// <summary>Daily-tool workspace: larger working scope, stacked only when truly narrow, remembered divider.</summary>
public sealed class ModernSplitWorkspace:Grid{
 readonly FrameworkElement _master,_detail; readonly GridSplitter _splitter; readonly string _preferencesPath; bool _stacked;
 public bool IsStacked{get{return _stacked;}}
 public FrameworkElement Detail{get{return _detail;}}
 /// <summary>
 /// Fraction of the width, excluding the splitter, given to the master column as a star size; the
 /// detail column gets the rest.
 /// </summary>
 double _masterShare=.6;
 public ModernSplitWorkspace(FrameworkElement master,FrameworkElement detail,string key,long userId,double defaultMasterShare=.6){
  _master=master;_detail=detail;_masterShare=defaultMasterShare;
  _preferencesPath=Path.Combine(AppPaths.DataDirectory,"modern-split-"+key+"-"+userId+".txt");
  // A missing file or unparsable text keeps the default share, and a read error is logged rather
  // than thrown. A stored 0.9 is clamped to 0.75.
  try{double value;if(File.Exists(_preferencesPath)&&double.TryParse(File.ReadAllText(_preferencesPath),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value))_masterShare=Math.Max(.25,Math.Min(.75,value));}catch(Exception ex){DiagnosticsService.WriteOperationalLog("modern-split-load",ex);}
  _splitter=new GridSplitter{Background=ModernWorkspaceUi.Brush("BorderBrush"),ShowsPreview=true,HorizontalAlignment=HorizontalAlignment.Stretch,VerticalAlignment=VerticalAlignment.Stretch,ResizeBehavior=GridResizeBehavior.PreviousAndNext,ToolTip=LocalizationService.T("Перетягніть, щоб змінити розмір панелей")};
  // The workspace always starts side by side; the first SizeChanged stacks it if the control is
  // narrower than 660.
  Children.Add(master);Children.Add(_splitter);Children.Add(detail);Configure(false);
  // Layout is rebuilt only when the width crosses the 660 threshold, not on every resize.
  SizeChanged+=delegate{bool stackedNow=ActualWidth<660;if(stackedNow!=_stacked)Configure(stackedNow);};
  _splitter.DragCompleted+=SaveSize;
 }
 void Configure(bool stacked){
  _stacked=stacked;ColumnDefinitions.Clear();RowDefinitions.Clear();
  if(stacked){
   // Stacked rows use a fixed 55/45 split that does not come from _masterShare and is never saved.
   RowDefinitions.Add(new RowDefinition{Height=new GridLength(.55,GridUnitType.Star),MinHeight=120});RowDefinitions.Add(new RowDefinition{Height=new GridLength(9)});RowDefinitions.Add(new RowDefinition{Height=new GridLength(.45,GridUnitType.Star),MinHeight=120});
   Grid.SetColumn(_master,0);Grid.SetColumn(_splitter,0);Grid.SetColumn(_detail,0);Grid.SetRow(_master,0);Grid.SetRow(_splitter,1);Grid.SetRow(_detail,2);_splitter.ResizeDirection=GridResizeDirection.Rows;return;
  }
  ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(_masterShare,GridUnitType.Star),MinWidth=280});ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(9)});ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1-_masterShare,GridUnitType.Star),MinWidth=260});
  Grid.SetRow(_master,0);Grid.SetRow(_splitter,0);Grid.SetRow(_detail,0);Grid.SetColumn(_master,0);Grid.SetColumn(_splitter,1);Grid.SetColumn(_detail,2);_splitter.ResizeDirection=GridResizeDirection.Columns;
 }
 void SaveSize(object sender,DragCompletedEventArgs e){
  // In stacked mode the column definitions are cleared, so ColumnDefinitions[0] would not exist. A
  // width of 9 or less would make the divisor zero or negative.
  if(_stacked||ActualWidth<=9)return;
  // The 9-pixel splitter is excluded from the total. With ActualWidth 1009 and a master column of
  // 600, the share is 600/1000 = 0.6.
  _masterShare=Math.Max(.25,Math.Min(.75,ColumnDefinitions[0].ActualWidth/(ActualWidth-9)));
  // The "R" format with the invariant culture matches the invariant parse used on load.
  try{File.WriteAllText(_preferencesPath,_masterShare.ToString("R",System.Globalization.CultureInfo.InvariantCulture));}catch(Exception ex){DiagnosticsService.WriteOperationalLog("modern-split-save",ex);}
 }
}
}
