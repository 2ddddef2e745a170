/*
 * A director-only panel that lists employee profiles in a combo box, loads the selected employee's
 * payroll rule in the background, shows a one-line summary of it and opens PayrollRuleWindow to
 * edit it. Each load increments a shared generation counter and applies its result only if no
 * later load or unload has changed the counter since, so late results are dropped. CurrentLoad
 * holds the most recent load task so callers can await it. _changing mutes the selection handler
 * while the list is refilled, because LoadEmployeesAsync loads the rule itself afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
namespace NorvaFen.Views{
 public sealed class PayrollEmployeeRulesView:UserControl{
  readonly PayrollRepository _repository=new PayrollRepository();readonly User _actor;
  readonly ComboBox _employee=new ComboBox{Name="PayrollEmployeeSelector",DisplayMemberPath="DisplayName",SelectedValuePath="Id",MinHeight=30};
  readonly TextBlock _summary=ModernWorkspaceUi.Text("Оберіть профіль працівника для налаштування зарплатні.",12,false,"TextBrush");
  /// <summary>
  /// _generation identifies the latest load; _changing is true only while the employee list is
  /// being refilled.
  /// </summary>
  readonly Button _edit;int _generation;bool _changing;
  public PayrollRule CurrentRule{get;private set;}
  /// <summary>
  /// Starts as an already completed task; every reload replaces it.
  /// </summary>
  public Task CurrentLoad{get;private set;}=Task.CompletedTask;
  public PayrollEmployeeRulesView(User actor){
   DirectorAccess.Demand(actor);_actor=actor;
   var content=new StackPanel{Margin=new Thickness(0,12,0,0)};
   content.Children.Add(ModernWorkspaceUi.Text("Умови працівників",18,true,"TextBrush"));
   content.Children.Add(ModernWorkspaceUi.Text("Ставка, відсотки, щоденні бонуси, план і ліміти — той самий редактор, що в кабінеті директора. Для відкриття не потрібне завантаження аналітики.",12,false,"TextBrush"));
   var selection=new Grid{Margin=new Thickness(0,8,0,8)};selection.ColumnDefinitions.Add(new ColumnDefinition());selection.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
   selection.Children.Add(TransferUi.Label("Оберіть працівника",_employee));
   _edit=ReplenishmentUi.Button("Умови працівника",Edit,true);_edit.Name="PayrollEditEmployeeRuleButton";_edit.IsEnabled=false;_edit.VerticalAlignment=VerticalAlignment.Bottom;_edit.Margin=new Thickness(8,0,0,0);Grid.SetColumn(_edit,1);selection.Children.Add(_edit);
   content.Children.Add(selection);content.Children.Add(_summary);content.Children.Add(ReplenishmentUi.Button("Оновити профілі",()=>CurrentLoad=LoadEmployeesAsync()));
   Content=content;
   _employee.SelectionChanged+=(s,e)=>{if(!_changing)CurrentLoad=LoadRuleAsync();};
   Loaded+=(s,e)=>{if(_employee.ItemsSource==null)CurrentLoad=LoadEmployeesAsync();};
   // Unloading invalidates any load still in flight, so its result is not written to the hidden
   // view.
   Unloaded+=(s,e)=>_generation++;
  }
  async Task LoadEmployeesAsync(){
   int version=++_generation;_edit.IsEnabled=false;_summary.Text="Завантажую профілі працівників…";
   // The current selection is remembered so that a refresh keeps the same employee. It falls back
   // to the actor's own Id, then to the first item.
   var selected=_employee.SelectedValue as long?;
   try{
    var employees=await Task.Run(()=>_repository.Employees(_actor));
    if(version!=_generation)return;
    _changing=true;try{_employee.ItemsSource=employees;_employee.SelectedValue=selected??_actor.Id;if(_employee.SelectedIndex<0&&employees.Count>0)_employee.SelectedIndex=0;}finally{_changing=false;}
    // LoadRuleAsync increments the generation again, which makes this load's own version stale;
    // the rule load then owns the summary.
    await LoadRuleAsync();
   }catch(Exception ex){if(version==_generation)_summary.Text="Не вдалося завантажити профілі: "+ex.Message;}
  }
  async Task LoadRuleAsync(){
   // The edit button stays disabled until a rule for the current selection has arrived.
   int version=++_generation;_edit.IsEnabled=false;CurrentRule=null;
   long id;if(!(_employee.SelectedValue is long)){_summary.Text="Оберіть профіль працівника.";return;}id=(long)_employee.SelectedValue;
   _summary.Text="Завантажую умови працівника…";
   try{
    var rule=await Task.Run(()=>_repository.GetRule(_actor,id));if(version!=_generation)return;CurrentRule=rule;_edit.IsEnabled=true;
    // An empty Revision is treated as a rule that has never been saved. Otherwise the summary
    // lists rate, mode, revenue scope, percent and, only when daily steps are on, the step bonus.
    _summary.Text=string.IsNullOrEmpty(rule.Revision)?"Для цього профілю умови ще не збережені. Натисніть «Умови працівника».":"Ставка: "+rule.Rate.ToString("N2")+" грн · "+FixedMode(rule.FixedMode)+" · "+(rule.RevenueScope=="Store"?"оборот магазину":"особисті продажі")+" · відсоток: "+rule.Percent.ToString("0.##")+" %"+(rule.DailySteps?" · бонус: "+rule.StepAmount.ToString("N2")+" грн від "+rule.StepThreshold.ToString("N2")+" грн, крок "+rule.StepSize.ToString("N2")+" грн":"");
   }catch(Exception ex){if(version==_generation)_summary.Text="Не вдалося завантажити умови: "+ex.Message;}
  }
  /// <summary>
  /// Any unknown or null mode, including "None", is shown as no rate.
  /// </summary>
  internal static string FixedMode(string value){switch(value){case "Day":return "за відпрацьований день";case "Hour":return "за годину";case "Shift":return "за початок зміни";case "MonthlyCalendar":return "місячна ставка";case "Period":return "за обраний період";default:return "без ставки";}}
  void Edit(){
   try{DirectorAccess.Demand(_actor);long id;if(!(_employee.SelectedValue is long))throw new InvalidOperationException("Оберіть працівника.");id=(long)_employee.SelectedValue;
    // The rule is fetched again synchronously rather than taken from CurrentRule. The summary is
    // reloaded only when the dialog returns true. Errors from the access check or the fetch are
    // shown through ReplenishmentUi.Error.
    if(new PayrollRuleWindow(_actor,_repository.GetRule(_actor,id)){Owner=Window.GetWindow(this)}.ShowDialog()==true)CurrentLoad=LoadRuleAsync();}
   catch(Exception ex){ReplenishmentUi.Error(this,ex);}
  }
 }
}
