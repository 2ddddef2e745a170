using NorvaFen.Models;

namespace NorvaFen.ViewModels
{
    /// <summary>
    /// The settings page's dashboard switches: the dashboard display settings under the name the
    /// dashboard layout reads them by.
    /// </summary>
    public sealed class AppSettingsPage : DashboardDisplaySettings
    {
    }
}
