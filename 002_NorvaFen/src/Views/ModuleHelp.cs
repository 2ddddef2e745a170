/*
 * Creates a help button for a module and opens a modal help window on the topic mapped to a key,
 * owned by the window that contains the given element.
 */
using System.Windows;
using NorvaFen.Infrastructure;
namespace NorvaFen.Views
{
    public static class ModuleHelp
    {
        public static System.Windows.Controls.Button Button(FrameworkElement owner,string key) => ReplenishmentUi.Button("Справка",()=>Open(owner,key));
        public static void Open(FrameworkElement owner,string key)
        {
            // An unknown key does nothing: no window opens and no message is shown.
            string topic; if(!ModuleHelpContent.Topics.TryGetValue(key,out topic)) return;
            var w=new HelpWindow(null){Owner=Window.GetWindow(owner)}; w.SelectTopic(topic); ReplenishmentUi.FitDialog(w); w.ShowDialog();
        }
    }
}
