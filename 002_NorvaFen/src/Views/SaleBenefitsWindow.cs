/*
 * Dialog for entering a promotion code and an amount of bonus balance to spend as a discount; the
 * values are exposed through PromotionCode and Spend once DialogResult is true. The shorter
 * constructor passes a null preview delegate. When a preview function is given, it is called with
 * the trimmed code and zero spend on every code edit to refresh the balance line. It is called
 * again with the final values on Apply, where any exception it throws blocks confirmation. Without
 * a preview, spend is checked only against the MaximumSpend of the quote captured at construction.
 */
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Views;
using NorvaFen.Models;
namespace NorvaFen.Views{public sealed class SaleBenefitsWindow:Window{public string PromotionCode{get;private set;}public decimal Spend{get;private set;}public SaleBenefitsWindow(string code,decimal spend,LoyaltyCartQuote quote,bool customerSelected):this(code,spend,quote,customerSelected,null){}
 private readonly TextBox _code=new TextBox(),_spend=new TextBox();
 public SaleBenefitsWindow(string code,decimal spend,LoyaltyCartQuote quote,bool customerSelected,System.Func<string,decimal,LoyaltyCartQuote> preview){Title="Акції, промокод та бонуси";Width=500;Height=350;MinWidth=340;MinHeight=250;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=ModernWorkspaceUi.Brush("BgBrush");var g=new Grid{Margin=new Thickness(10)};g.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});Content=g;var p=new StackPanel();g.Children.Add(ModernWorkspaceUi.Scroll(p));p.Children.Add(ModernWorkspaceUi.Text(Title,18,true));_code.Text=code??"";_spend.Text=spend.ToString("0.##");ModernCompactUi.Input(_code);ModernCompactUi.Input(_spend);PromotionEditWindow.Field(p,"Промокод (регістр не враховується)",_code);var available=ModernWorkspaceUi.Text(customerSelected?"Баланс: "+quote.Balance.ToString("N2")+" · Доступно для поточного чека: "+quote.MaximumSpend.ToString("N2"):"Для використання бонусів спочатку оберіть клієнта.");p.Children.Add(available);
 // Zero spend is passed here, so the shown availability depends only on the code. An exception
 // from preview is shown in the line's text instead of leaving the event handler.
 if(preview!=null)_code.TextChanged+=(s,e)=>{try{var q=preview(_code.Text.Trim(),0);available.Text=customerSelected?"Баланс: "+q.Balance.ToString("N2")+" · Доступно: "+q.MaximumSpend.ToString("N2"):"Для використання бонусів спочатку оберіть клієнта.";}catch(System.Exception ex){available.Text=ex.Message;}};
 // With loyalty disabled or no customer chosen, the box is disabled and Apply records zero
 // whatever text it holds.
 PromotionEditWindow.Field(p,"Використати бонусів як знижку, грн",_spend);_spend.IsEnabled=quote.Settings.Enabled && customerSelected;p.Children.Add(ModernWorkspaceUi.Text("Зміна промокоду може змінити допустиму суму бонусів. Після підтвердження каса перерахує чек. Не нараховані за цей чек бонуси ще не можна витрачати.",11,false,"MutedBrush"));
 var b=new StackPanel{Orientation=Orientation.Horizontal};Grid.SetRow(b,1);g.Children.Add(b);
 b.Children.Add(ModernWorkspaceUi.Button("Скасувати",Close));b.Children.Add(ModernWorkspaceUi.Button("Прибрати бонуси",()=>_spend.Text="0"));
 // PromotionCode and Spend are assigned before the checks, so a rejected attempt leaves them
 // holding the rejected values. DialogResult is set only after every check passes. Any exception
 // keeps the window open and shows a warning box.
 b.Children.Add(ModernWorkspaceUi.Button("Застосувати",()=>{try{PromotionCode=_code.Text.Trim();Spend=_spend.IsEnabled?PromotionEditWindow.Number(_spend.Text):0;if(Spend<0 || NorvaFen.Infrastructure.PromotionCalculator.Money(Spend)!=Spend)throw new System.InvalidOperationException("Вкажіть невід’ємну суму бонусів, до двох знаків.");if(preview!=null)preview(PromotionCode,Spend);else if(Spend>quote.MaximumSpend)throw new System.InvalidOperationException("Сума перевищує доступні бонуси.");DialogResult=true;}catch(System.Exception ex){MessageBox.Show(this,ex.Message,"Перевірте бонуси",MessageBoxButton.OK,MessageBoxImage.Warning);}},true));
 ReplenishmentUi.FitDialog(this);}}}
