/*
 * Builds the payroll rule editor dialog together with small PayrollUi helpers for choice boxes,
 * check boxes, dialog setup, yes/no confirmation and a preview panel. PayrollRuleWindow edits a
 * copy of the rule made by a JSON round trip, so the caller's object is never changed. The
 * constructor creates one control per setting and registers each numeric box in _numbers under the
 * rule property's name. Save reads every control back into the copy, parses the tiers if
 * progressive pricing is on, and passes the copy with the reason to PayrollRepository.SaveRule.
 * Preset fills the form with one fixed store scheme without saving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
namespace NorvaFen.Views {
 internal static class PayrollUi {
  /// <summary>
  /// Captions are matched to keys by index, so captions must have at least as many entries as keys.
  /// A value that matches no key, such as "", leaves nothing selected.
  /// </summary>
  public static ComboBox Choice(string[] keys,string[] captions,string value){return new ComboBox{MinHeight=28,FontSize=12,DisplayMemberPath="Caption",SelectedValuePath="Key",ItemsSource=keys.Select((k,i)=>new ChoiceRow{Key=k,Caption=captions[i]}).ToList(),SelectedValue=value};}
  /// <summary>
  /// Returns null when no item is selected.
  /// </summary>
  public static string Key(ComboBox c){return c.SelectedValue as string;}
  public static CheckBox Check(string title,bool value){return new CheckBox{Content=title,IsChecked=value,Margin=new Thickness(0,3,0,5)};}
  /// <summary>
  /// In the modern interface the content is wrapped in a Surface; otherwise it is used as given.
  /// </summary>
  public static void Dialog(Window w,string title,FrameworkElement content,double width=700,double height=660){w.Title=title;w.Width=width;w.Height=height;w.MinWidth=420;w.MinHeight=320;w.WindowStartupLocation=WindowStartupLocation.CenterOwner;w.ShowInTaskbar=false;w.Content=AppearanceSettingsService.IsModernInterfaceActive?(FrameworkElement)ModernWorkspaceUi.Surface(content,0):content;ReplenishmentUi.FitDialog(w);}
  /// <summary>
  /// No is the default result, so Enter declines.
  /// </summary>
  public static bool Confirm(Window w,string text){return MessageBox.Show(w,text,"Зарплатня",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;}
  /// <summary>
  /// The range end is exclusive, so one day is subtracted for display: a period from 01.03 to an
  /// exclusive 01.04 shows as 01.03 — 31.03.
  /// </summary>
  public static FrameworkElement Summary(PayrollPreview p){var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Top};panel.Children.Add(ModernWorkspaceUi.Text(p.Employee,18,true,"TextBrush"));panel.Children.Add(ModernWorkspaceUi.Text(p.Input.Range.FromLocal.ToString("dd.MM.yyyy")+" — "+p.Input.Range.ToLocalExclusive.AddDays(-1).ToString("dd.MM.yyyy"),12,false,"MutedBrush"));var grid=new System.Windows.Controls.Primitives.UniformGrid{Columns=4,Margin=new Thickness(0,8,0,8)};
   // The names and values arrays are parallel; each index produces one of the four cards.
   string[] names={"До виплати","Ставка","Відсоток","Щоденний бонус"};decimal[] values={p.Payable,p.Fixed,p.Commission,p.StepBonus};
   for(int i=0;i<names.Length;i++){var b=ModernWorkspaceUi.Surface(new StackPanel{Children={ModernWorkspaceUi.Text(names[i],11,false,"MutedBrush"),ModernWorkspaceUi.Text(values[i].ToString("N2")+" грн",18,true,"TextBrush")}},8);b.Margin=new Thickness(0,0,4,0);grid.Children.Add(b);}panel.Children.Add(grid);
   panel.Children.Add(ModernWorkspaceUi.Text((p.Rule.RevenueScope=="Store"?"Оборот усього магазину":"Особисті продажі профілю")+" · продажі "+p.Facts.Sales.ToString("N2")+" · повернення "+p.Facts.Returns.ToString("N2")+" грн",12,true,"TextBrush"));
   panel.Children.Add(ModernWorkspaceUi.Text(p.Explanation,12,false,"TextBrush"));return panel;}
  sealed class ChoiceRow{public string Key{get;set;}public string Caption{get;set;}}
 }
 public sealed class PayrollRuleWindow:Window {
  readonly User _actor;readonly PayrollRule _rule;
  /// <summary>
  /// The initial "" selects nothing; the constructor then selects the rule's values.
  /// </summary>
  readonly ComboBox _mode=PayrollUi.Choice(new[]{"None","Period","MonthlyCalendar","Day","Hour","Shift"},new[]{"Без ставки","За обраний період","Місячна · календарна пропорція","За відпрацьований день","За годину","За початок зміни"},"");
  readonly ComboBox _basis=PayrollUi.Choice(new[]{"None","NetRevenue","GrossProfit","Paid"},new[]{"Без відсотка","Чиста виручка","Валовий прибуток","Оплати без продажів у борг"},"");
  readonly ComboBox _scope=PayrollUi.Choice(new[]{"Employee","Store"},new[]{"Особисті продажі профілю","Оборот усього магазину"},"");
  readonly CheckBox _returns,_progressive,_above,_steps;
  /// <summary>
  /// Keys are rule property names; N fails for any key that was never registered through Number.
  /// </summary>
  readonly Dictionary<string,TextBox> _numbers=new Dictionary<string,TextBox>();
  readonly TextBox _tiers=ReplenishmentUi.Input(""),_reason=ReplenishmentUi.Input("");
  /// <summary>
  /// The rule passed in is serialized by PayrollRepository.Json and deserialized into a separate
  /// object. The form still takes its initial values from the rule parameter.
  /// </summary>
  public PayrollRuleWindow(User actor,PayrollRule rule){DirectorAccess.Demand(actor);_actor=actor;_rule=new JavaScriptSerializer().Deserialize<PayrollRule>(PayrollRepository.Json(rule));
   var body=new StackPanel{Margin=new Thickness(12)};body.Children.Add(ModernWorkspaceUi.Text("Умови зарплатні профілю",18,true,"TextBrush"));
   body.Children.Add(ReplenishmentUi.Button("Шаблон магазину: 500 грн + 50 за тисячу від 5 000",Preset));
   _mode.SelectedValue=rule.FixedMode;_scope.SelectedValue=rule.RevenueScope;_basis.SelectedValue=rule.CommissionBase;
   ReplenishmentUi.Field(body,"Тип ставки",_mode);Number(body,"Ставка, грн","Rate",rule.Rate);ReplenishmentUi.Field(body,"Джерело обороту",_scope);ReplenishmentUi.Field(body,"База відсотка",_basis);Number(body,"Відсоток, %","Percent",rule.Percent);
   _returns=PayrollUi.Check("Вираховувати повернення з обороту та відсотків",rule.DeductReturns);body.Children.Add(_returns);
   _steps=PayrollUi.Check("Щоденний бонус за повні кроки обороту",rule.DailySteps);body.Children.Add(_steps);
   Number(body,"Перший поріг, грн","StepThreshold",rule.StepThreshold);Number(body,"Наступний крок, грн","StepSize",rule.StepSize);Number(body,"Бонус за крок, грн","StepAmount",rule.StepAmount);
   // The hint shows the preset's numbers: a threshold of 5000 with steps of 1000 at 50 each.
   body.Children.Add(ModernWorkspaceUi.Text("5000 → +50; 6000 → +100; 7000 → +150. Для обороту магазину бонус отримують лише дні з робочими змінами цього профілю. За місяць бонуси додаються по днях, а не від місячного обороту.",11));
   _progressive=PayrollUi.Check("Прогресивний відсоток по діапазонах",rule.Progressive);body.Children.Add(_progressive);
   // Tiers are shown as "From:Percent" joined by "; ", the same format Save parses back.
   _tiers.Text=string.Join("; ",rule.Tiers.Select(x=>x.From.ToString("0.##")+":"+x.Percent.ToString("0.##")));ReplenishmentUi.Field(body,"Від суми : %",_tiers);
   body.Children.Add(ModernWorkspaceUi.Text("Наприклад: 0:2; 10000:3; 30000:5. Вищий відсоток лише для частини суми у своєму діапазоні.",11));
   Number(body,"План за період, грн","Target",rule.Target);_above=PayrollUi.Check("Відсоток лише з перевищення плану",rule.OnlyAboveTarget);body.Children.Add(_above);
   Number(body,"Премія за план, грн","TargetBonus",rule.TargetBonus);Number(body,"Гарантований мінімум","Minimum",rule.Minimum);Number(body,"Ліміт · 0 = без ліміту","Maximum",rule.Maximum);
   ReplenishmentUi.Field(body,"Причина зміни *",_reason);
   body.Children.Add(ModernWorkspaceUi.Text("Ставка за день/годину — від відкриття до закриття зміни профілю. Перекриття кас не подвоює час. Це управлінський розрахунок без податків. Старі документи не переписуються.",11));
   var actions=new WrapPanel();actions.Children.Add(ReplenishmentUi.Button("Скасувати",()=>DialogResult=false));actions.Children.Add(ReplenishmentUi.Button("Зберегти умови",Save,true));body.Children.Add(actions);
   PayrollUi.Dialog(this,"Умови зарплатні",ModernWorkspaceUi.Scroll(body),700,660);
  }
  /// <summary>
  /// Registers the box under key so that N and Preset can find it; adding the same key twice would
  /// throw.
  /// </summary>
  void Number(System.Windows.Controls.Panel body,string label,string key,decimal value){var box=ReplenishmentUi.Input(value.ToString("0.###"));_numbers.Add(key,box);ReplenishmentUi.Field(body,label,box);}
  /// <summary>
  /// Parses the text of the box registered under key through ReplenishmentUi.Number, which also
  /// receives the key.
  /// </summary>
  decimal N(string key){return ReplenishmentUi.Number(_numbers[key].Text,key);}
  void Preset(){
   // Preset sets a 500 per-day rate on store revenue, no percent, and a daily bonus of 50 per full
   // 1000 starting at 5000. It also fills the required reason but does not save.
   _mode.SelectedValue="Day";_scope.SelectedValue="Store";_basis.SelectedValue="NetRevenue";_numbers["Rate"].Text="500";_numbers["Percent"].Text="0";_steps.IsChecked=true;_numbers["StepThreshold"].Text="5000";_numbers["StepSize"].Text="1000";_numbers["StepAmount"].Text="50";_progressive.IsChecked=false;_above.IsChecked=false;
   foreach(string k in new[]{"Target","TargetBonus","Minimum","Maximum"})_numbers[k].Text="0";_returns.IsChecked=true;_reason.Text="Щоденна схема магазину: ставка та бонус від обороту";
  }
  void Save(){
   try{
    // Values are written into the copy one by one, so a parse error midway leaves the copy partly
    // updated while the dialog stays open.
    _rule.FixedMode=PayrollUi.Key(_mode);_rule.RevenueScope=PayrollUi.Key(_scope);_rule.CommissionBase=PayrollUi.Key(_basis);
    _rule.Rate=N("Rate");_rule.Percent=N("Percent");_rule.Target=N("Target");_rule.TargetBonus=N("TargetBonus");_rule.Minimum=N("Minimum");_rule.Maximum=N("Maximum");
    _rule.DeductReturns=_returns.IsChecked==true;_rule.Progressive=_progressive.IsChecked==true;_rule.OnlyAboveTarget=_above.IsChecked==true;_rule.DailySteps=_steps.IsChecked==true;_rule.StepThreshold=N("StepThreshold");_rule.StepSize=N("StepSize");_rule.StepAmount=N("StepAmount");
    // Tiers are replaced only when Progressive is checked; otherwise the copied tiers are kept.
    // "0:2; 10000:3;" splits into "0:2" and " 10000:3" and the blank tail is skipped. Any piece
    // without exactly one colon stops the save.
    if(_rule.Progressive)_rule.Tiers=_tiers.Text.Split(new[]{';'}).Where(x=>!string.IsNullOrWhiteSpace(x)).Select(x=>{string[] p=x.Split(new[]{':'});if(p.Length!=2)throw new InvalidOperationException("Діапазон: сума:відсоток");return new PayrollTier{From=ReplenishmentUi.Number(p[0],"Межа"),Percent=ReplenishmentUi.Number(p[1],"Відсоток")};}).ToList();
    // DialogResult is set, which closes the dialog, only after SaveRule returns; any exception
    // keeps the dialog open and shows the error.
    new PayrollRepository().SaveRule(_actor,_rule,_reason.Text);DialogResult=true;
   }catch(Exception ex){ReplenishmentUi.Error(this,ex);}
  }
 }
}
