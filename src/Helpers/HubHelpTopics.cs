/*
 * Help topic keys for the Hub; each starts with "hub-", so none can equal a HelpTopics key such as
 * "overview".
 */
namespace WelneLia.Helpers
{
    public static class HubHelpTopics
    {
        public const string Overview = "hub-overview";
        public const string NetworkScan = "hub-network-scan";
        public const string MonitoredPcs = "hub-monitored-pcs";

        public const string Settings = "hub-settings";
        public const string LanguagePacks = "hub-language-packs";
        public const string SqlAdmin = "hub-sql-admin";
    }
}
