using System.Windows;
using System.Windows.Controls;
using NorvaFen.Infrastructure;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    /// <summary>
    /// The receipt as the template prints it, over the designer's sample receipt.
    /// </summary>
    public sealed class ReceiptTemplatePreviewWindow : Window
    {
        public ReceiptTemplatePreviewWindow(MerchandiseReceipt sample, ReceiptTemplate template)
        {
            Title = "Попередній перегляд · " + template.Name; Width = 520; Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            Content = new FlowDocumentScrollViewer { Document = ReceiptTemplateRenderer.Build(sample, template, template.WidthMm, 800), Margin = new Thickness(8) };
        }
    }
}
