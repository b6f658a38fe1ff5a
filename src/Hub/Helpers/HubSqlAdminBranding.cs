/*
 * Overwrites shared application string resources with hub-specific localized texts, so the SQL
 * admin and scheduler screens show hub wording. MainViewModel.ApplyLanguage calls it right after
 * LocalizationService.Apply, so the overrides are written again after every language switch.
 */
using System.Windows;
using WelneLia.Helpers;

namespace WelneLia.Hub.Helpers
{
    internal static class HubSqlAdminBranding
    {
        public static void Apply()
        {
            // Without a running WPF application there are no resources to set.
            if (Application.Current == null)
            {
                return;
            }

            SetResource("Common.AppName", Loc.Get("Hub.Main.Title"));
            SetResource("SqlAdmin.Title", Loc.Get("Hub.SqlAdmin.Title"));
            SetResource("SqlAdmin.Automation.Description", Loc.Get("Hub.SqlAdmin.Automation.Description"));
            SetResource("Scheduler.Frequency.OnAppStart", Loc.Get("Hub.SqlAdmin.Scheduler.OnAppStart"));
            SetResource("Scheduler.Schedule.OnAppStart", Loc.Get("Hub.SqlAdmin.Scheduler.OnAppStart"));
            SetResource("Scheduler.Status.Initial", Loc.Get("Hub.SqlAdmin.Scheduler.StatusInitial"));
            SetResource("SqlAdmin.Status.Initial", Loc.Get("Hub.SqlAdmin.Status.Initial"));
        }

        private static void SetResource(string key, string value)
        {
            // A null or empty lookup leaves the existing resource as it is.
            if (!string.IsNullOrEmpty(value))
            {
                Application.Current.Resources[key] = value;
            }
        }
    }
}
