/*
 * Read-only dialog listing write-off history entries and, for the selected entry, the document
 * state stored with it. WriteOffHistoryState is the shape each entry's Snapshot text is
 * deserialized into, and only its After document is displayed. Selecting a row fills the details
 * line and the items grid, and a fallback message appears when the snapshot cannot be read or
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public sealed class WriteOffHistoryState
    {
        public WriteOffDocument Before { get; set; }
        public WriteOffDocument After { get; set; }
    }

    public sealed class WriteOffHistoryWindow:Window
    {
        /// <summary>
        /// Table arguments after the first come in groups of header, bound property (with an
        /// optional format after "|") and width.
        /// </summary>
        public DataGrid HistoryGrid{get;}=ReplenishmentUi.Table("WriteOffHistory","Дата","AtDisplay","165","Дія","Action","115","Користувач","Author","150","Причина","Reason","*");
        public DataGrid ItemsGrid{get;}=ReplenishmentUi.Table("WriteOffHistorySnapshot","Код","InternalCode","65","Товар","ProductName","*",
            "Кількість","Quantity|N3","100","Сума","LineTotal|N2","100","Партії / терміни / кількості","BatchSummary","310");
        public TextBlock DetailsText{get;}=ModernWorkspaceUi.Text("",12,false);
        public WriteOffHistoryWindow(System.Collections.Generic.List<NorvaFen.Models.TransferHistoryRow> rows)
        {
            Title="Історія списання";Width=1080;Height=620;MinWidth=560;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;
            var root=new Grid{Margin=new Thickness(10)};
            root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            root.Children.Add(HistoryGrid);Grid.SetRow(DetailsText,1);DetailsText.Margin=new Thickness(0,4,0,4);root.Children.Add(DetailsText);
            Grid.SetRow(ItemsGrid,2);root.Children.Add(ItemsGrid);
            var close=ReplenishmentUi.Button("Закрити",Close);close.HorizontalAlignment=HorizontalAlignment.Right;Grid.SetRow(close,3);root.Children.Add(close);
            Content=root;
            HistoryGrid.SelectionChanged+=delegate
            {
                // SelectedItem is null when the selection is cleared, and the previous details
                // then stay on screen.
                var row=HistoryGrid.SelectedItem as TransferHistoryRow;if(row==null)return;
                try
                {
                    // A missing or malformed snapshot, or one without an After part, raises an
                    // exception inside this try and falls through to the fallback message.
                    var state=new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<WriteOffHistoryState>(row.Snapshot);
                    var current=state.After;
                    DetailsText.Text=current.Number+" · "+current.StatusDisplay+" · "+current.WarehouseName+"\n"+current.Reason+" · "+current.Comment;
                    ItemsGrid.ItemsSource=current.Items;
                }
                catch{DetailsText.Text="Знімок недоступний. Оригінальний запис збережено.";}
            };
            // The handler is attached before this line, so selecting index 0 immediately shows the
            // first entry's snapshot.
            HistoryGrid.ItemsSource=rows;HistoryGrid.SelectedIndex=0;
            // With no entries nothing gets selected, so this explanatory text is shown instead.
            if(rows.Count==0)DetailsText.Text="Старі дії без збережених знімків не відновлюються припущеннями.";
            ReplenishmentUi.FitDialog(this);
        }
    }
}
