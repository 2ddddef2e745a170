/*
 * Read-only window that lists the history rows of one batch, with a details pane that renders the
 * stored JSON snapshot of the selected row as labelled lines. Selecting a grid row passes its
 * Snapshot string to SnapshotText, and the constructor selects the first row after wiring the
 * handler, so details appear as soon as the window opens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using System.Collections.Generic;
using System.Linq;

namespace NorvaFen.Views;

public sealed class BatchHistoryWindow:Window{
    public DataGrid ItemsGrid{get;}
    public TextBlock DetailsText{get;}=ModernWorkspaceUi.Text("",12);
    public BatchHistoryWindow(List<BatchHistoryRow> rows){
        Title="Історія партії";Width=900;Height=590;MinWidth=550;MinHeight=360;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var grid=new Grid{Margin=new Thickness(10)};grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(.8,GridUnitType.Star)});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        ItemsGrid=ReplenishmentUi.Table("BatchHistory",new[]{"Дата","AtDisplay","155","Дія","Action","150","Користувач","Author","130","Причина","Reason","*"});ItemsGrid.ItemsSource=rows;grid.Children.Add(ItemsGrid);
        var scroll=ModernWorkspaceUi.Scroll(DetailsText);scroll.Margin=new Thickness(0,8,0,6);Grid.SetRow(scroll,1);grid.Children.Add(scroll);
        var close=ReplenishmentUi.Button("Закрити",Close,false);close.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetRow(close,2);grid.Children.Add(close);Content=grid;
        ItemsGrid.SelectionChanged+=(s,e)=>{var row=ItemsGrid.SelectedItem as BatchHistoryRow;DetailsText.Text=SnapshotText(row?.Snapshot);};
        ItemsGrid.SelectedIndex=0;ReplenishmentUi.FitDialog(this);
    }
    /// <summary>
    /// Null or empty JSON gives a fixed notice; otherwise only known keys are printed, in the fixed
    /// order of names, as label and value, e.g. {"Quantity":2,"ProductName":"A"} gives "Товар: A"
    /// then "Кількість: 2". Unlisted keys are ignored, a null value prints the label alone, and any
    /// parse error returns a fallback message.
    /// </summary>
    public static string SnapshotText(string json){
        if(String.IsNullOrEmpty(json))return "Немає попередньої історії. Дані, яких програма раніше не зберігала, не відновлюються припущеннями.";
        try{
            var values=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string,object>>(json);
            var names=new[]{("InternalCode","Код"),("ProductName","Товар"),("WarehouseName","Склад"),("BatchNumber","Партія"),("Expiry","Термін"),("Quantity","Кількість"),("UnitName","Од."),("Cost","Собівартість"),("SupplierName","Постачальник"),("SourceDisplay","Джерело"),("Comment","Коментар"),("Stock","Склад на момент зміни")};
            return String.Join("\n",names.Where(x=>values.ContainsKey(x.Item1)).Select(x=>x.Item2+": "+values[x.Item1]?.ToString()));
        }catch{return "Не вдалося прочитати знімок історії. Оригінальний запис збережено.";}
    }
}
