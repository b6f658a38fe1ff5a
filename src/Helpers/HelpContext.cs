/*
 * Finds the help topic id for whatever has keyboard focus by walking up from the focused element
 * through visual parents, falling back to logical and template parents where no visual parent
 * exists. The first TopicId attached property found on the way wins, and a TabControl contributes
 * the topic of its selected TabItem. Past that, the owning window's own TopicId decides, then a
 * fixed map from the window's full type name, with "overview" as the last resort. GetWindow and
 * ResolveTopic use the same GetParent walk, so both reach the same ancestors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace WelneLia.Helpers
{
    public static class HelpContext
    {
        /// <summary>
        /// Attached property that can be set on any element, tab or window to name its manual
        /// topic; the default null means no topic.
        /// </summary>
        public static readonly DependencyProperty TopicIdProperty =
            DependencyProperty.RegisterAttached(
                "TopicId",
                typeof(string),
                typeof(HelpContext),
                new PropertyMetadata(null));

        public static string GetTopicId(DependencyObject element)
        {
            return (string)element.GetValue(TopicIdProperty);
        }

        public static void SetTopicId(DependencyObject element, string value)
        {
            element.SetValue(TopicIdProperty, value);
        }

        /// <summary>
        /// Resolves a manual topic id from the focused element, then active tab, then window.
        /// </summary>
        public static string ResolveTopic(DependencyObject focusedElement)
        {
            var window = GetWindow(focusedElement);

            // Nearer ancestors are checked first, so a topic on an inner panel beats one on the
            // window. With no focused element, the loop and GetWindow both find nothing and the
            // result is "overview".
            for (var current = focusedElement; current != null; current = GetParent(current))
            {
                var topic = GetTopicId(current);
                if (!string.IsNullOrWhiteSpace(topic))
                    return topic;

                if (current is TabItem tabItem && tabItem.IsSelected)
                {
                    var tabTopic = GetTopicId(tabItem);
                    if (!string.IsNullOrWhiteSpace(tabTopic))
                        return tabTopic;
                }

                // Tab page content is shown inside the TabControl's template rather than under its
                // TabItem. A focused control in a tab therefore reaches the TabControl, and this
                // branch picks the selected tab's topic.
                if (current is TabControl tabControl
                    && tabControl.SelectedItem is TabItem selected)
                {
                    var selectedTopic = GetTopicId(selected);
                    if (!string.IsNullOrWhiteSpace(selectedTopic))
                        return selectedTopic;
                }
            }

            if (window != null)
            {
                var windowTopic = GetTopicId(window);
                if (!string.IsNullOrWhiteSpace(windowTopic))
                    return windowTopic;

                return MapWindowToTopic(window);
            }

            return "overview";
        }

        private static string MapWindowToTopic(Window window)
        {
            // Matching is on the exact namespace-qualified type name, so a window with any other
            // full name gets "overview". Several windows share a topic; for example,
            // LogEntryDetailWindow gives "tools".
            var name = window.GetType().FullName;
            switch (name)
            {
                case "WelneLia.Hub.MainWindow":
                    return "hub-overview";
                case "WelneLia.Hub.AddPcWindow":
                case "WelneLia.Hub.ImportPairingWindow":
                    return "hub-monitored-pcs";
                case "WelneLia.SqlAdminWindow":
                    return "hub-sql-admin";

                case "WelneLia.MainWindow":
                    return "main-dashboard";
                case "WelneLia.HistoryWindow":
                    return "history";
                case "WelneLia.HistoryReadingDetailWindow":
                    return "history-reading-detail";
                case "WelneLia.AlertDetailWindow":
                    return "alert-detail";
                case "WelneLia.SettingsWindow":
                    return "main-settings";
                case "WelneLia.ToolsWindow":
                    return "tools";
                case "WelneLia.TaskManagerWindow":
                    return "task-manager";
                case "WelneLia.ThresholdEditWindow":
                    return "threshold-edit";
                case "WelneLia.ExceptionReportWindow":
                    return "exception-report";
                case "WelneLia.BenchmarkRunDetailWindow":
                    return "benchmark-run-detail";
                case "WelneLia.LogEntryDetailWindow":
                    return "tools";
                case "WelneLia.SystemReportWindow":
                    return "system-report";
                case "WelneLia.OverlayWindow":
                    return "game-overlay";
                default:
                    return "overview";
            }
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            // VisualTreeHelper.GetParent only accepts Visual or Visual3D and throws otherwise, so
            // other elements go straight to the logical fallback.
            if (element is Visual || element is Visual3D)
            {
                var visualParent = VisualTreeHelper.GetParent(element);
                if (visualParent != null)
                    return visualParent;
            }

            // Non-visual elements, or visuals with no visual parent, fall back to the logical
            // parent, then the template owner; content elements such as a Hyperlink too.
            if (element is FrameworkElement fe)
                return fe.Parent ?? fe.TemplatedParent;
            if (element is FrameworkContentElement fce)
                return fce.Parent ?? fce.TemplatedParent;

            return null;
        }

        private static Window GetWindow(DependencyObject element)
        {
            // Returns the nearest Window ancestor, or null when the element is null or not inside
            // a window.
            for (var current = element; current != null; current = GetParent(current))
            {
                if (current is Window window)
                    return window;
            }

            return null;
        }
    }
}
