/*
 * String keys for the main application's help topics, written lowercase and hyphenated. Each is a
 * const, so its value is compiled into every caller, and a changed value only takes effect in
 * assemblies that are rebuilt. Keys for pages under Tools share the "tools-" prefix. Other keys
 * name the main windows, the detail views and features such as the API, CSV export and the
 * overlay. No key here starts with "hub-", so none can match a key in HubHelpTopics.
 */
namespace WelneLia.Helpers
{
    /// <summary>Einzelne Anleitungsthemen.</summary>
    public static class HelpTopics
    {
        public const string Overview = "overview";
        public const string MainDashboard = "main-dashboard";
        public const string MainPrograms = "main-programs";
        public const string MainSettings = "main-settings";
        public const string LanguagePacks = "language-packs";
        public const string LocalhostApi = "localhost-api";
        public const string CompanionApp = "companion-app";
        public const string MetricsCsvExport = "metrics-csv-export";
        public const string SystemReport = "system-report";
        public const string History = "history";
        public const string HistoryReadingDetail = "history-reading-detail";
        public const string AlertDetail = "alert-detail";
        public const string OpenSource = "open-source";
        public const string SqlAdmin = "sql-admin";
        public const string SnmpMonitor = "snmp-monitor";
        public const string SqlAutomation = "sql-automation";
        /// <summary>
        /// BenchmarkRunDetail and ThresholdEdit belong with Tools pages, but their keys do not
        /// carry the "tools-" prefix.
        /// </summary>
        public const string Tools = "tools";
        public const string ToolsThresholds = "tools-thresholds";
        public const string ToolsAlertHistory = "tools-alert-history";
        public const string ToolsCompression = "tools-compression";
        public const string ToolsSystem = "tools-system";
        public const string ToolsStorage = "tools-storage";
        public const string ToolsFanControl = "tools-fan-control";
        public const string ToolsGpuInfo = "tools-gpu-info";
        public const string ToolsBenchmark = "tools-benchmark";
        public const string BenchmarkRunDetail = "benchmark-run-detail";
        public const string ToolsLogs = "tools-logs";
        public const string TaskManager = "task-manager";
        public const string ThresholdEdit = "threshold-edit";
        public const string ExceptionReport = "exception-report";
        public const string GameOverlay = "game-overlay";
    }
}
