using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NorvaFen.Accounting.Desktop
{
    /// <summary>Semantic brushes that the screens look up by key; App.xaml defines each one.</summary>
    public static class AccountingDesignContract
    {
        public static readonly string[] RequiredSemanticBrushes =
        {
            "AccountingPrimaryBrush", "AccountingPrimarySoftBrush",
            "AccountingSuccessBrush", "AccountingSuccessSoftBrush",
            "AccountingWarningBrush", "AccountingWarningSoftBrush",
            "AccountingDangerBrush", "AccountingDangerSoftBrush",
            "AccountingTextMutedBrush", "AccountingSurfaceMutedBrush", "AccountingBorderBrush"
        };
    }

    public static class AccountingDesignResourceVerifier
    {
        /// <summary>Names of the contract brushes that the application resources lack.</summary>
        public static IList<string> Missing(Application application)
        {
            var missing = new List<string>();
            foreach (string key in AccountingDesignContract.RequiredSemanticBrushes)
                if (application == null || !(application.TryFindResource(key) is Brush)) missing.Add(key);
            return missing;
        }

        public static void DemandCurrent(Application application)
        {
            IList<string> missing = Missing(application);
            if (missing.Count > 0)
                throw new InvalidOperationException("Accounting design resources are missing: " + string.Join(", ", missing));
        }
    }
}
