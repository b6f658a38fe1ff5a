/*
 * Tests start-up helpers: ScreenshotMode's argument parsing and activation, the /24 label
 * NetworkScanService builds, and the bundled HTML manuals HubHelpPaths locates. ScreenshotMode
 * keeps its language, output directory and active flag in static state, which each assertion reads
 * right after the call that sets it.
 */
using System;
using System.IO;
using System.Net;
using WelneLia.Helpers;
using WelneLia.Hub.Helpers;
using WelneLia.Hub.Services;
using WelneLia.Localization;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// What App reads at start: the screenshot arguments; the subnet label the scan area shows; and
    /// the bundled manuals that F1 opens at a topic.
    /// </summary>
    public class HubStartTests
    {
        /// <summary>
        /// Flag names match without regard to case and in any order; the language takes a code or
        /// an English name, and an unknown or missing value leaves German. Without a non-blank
        /// directory after --capture-screenshots the parse fails, yet a language given earlier is
        /// still read. Each row expects its own language whatever earlier rows set, null args
        /// included, so every call sets Language.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--capture-screenshots", "shots" }, true, "shots", AppLanguage.German)]
        [InlineData(new[] { "--screenshot-lang", "en", "--capture-screenshots", "shots" }, true, "shots", AppLanguage.English)]
        [InlineData(new[] { "--CAPTURE-SCREENSHOTS", "shots", "--screenshot-lang", "French" }, true, "shots", AppLanguage.French)]
        [InlineData(new[] { "--capture-screenshots", "shots", "--screenshot-lang", "xx" }, true, "shots", AppLanguage.German)]
        [InlineData(new[] { "--capture-screenshots", "shots", "--screenshot-lang" }, true, "shots", AppLanguage.German)]
        [InlineData(new[] { "--screenshot-lang", "en", "--capture-screenshots" }, false, null, AppLanguage.English)]
        [InlineData(new[] { "--capture-screenshots", " " }, false, null, AppLanguage.German)]
        [InlineData(new string[0], false, null, AppLanguage.German)]
        [InlineData(null, false, null, AppLanguage.German)]
        public void TryParse_ReadsDirectoryAndLanguage(string[]? args, bool expected, string? directory, AppLanguage language)
        {
            Assert.Equal(expected, ScreenshotMode.TryParse(args, out string outputDirectory));
            Assert.Equal(directory, outputDirectory);
            Assert.Equal(language, ScreenshotMode.Language);
        }

        [Fact]
        public void Activate_MakesTheDirectoryAbsoluteAndCreatesIt()
        {
            string relative = Path.Combine("hub-shots-" + Guid.NewGuid().ToString("N"), "out");
            // GetFullPath resolves the relative path against the current directory.
            string expected = Path.GetFullPath(relative);
            try
            {
                Assert.True(ScreenshotMode.TryParse(new[] { "--capture-screenshots", relative }, out string outputDirectory));
                ScreenshotMode.Activate(outputDirectory);

                Assert.True(ScreenshotMode.IsActive);
                Assert.Equal(expected, ScreenshotMode.OutputDirectory);
                Assert.True(Directory.Exists(expected));
            }
            finally
            {
                // Deletes the GUID folder, the parent of out, so both created levels go.
                Directory.Delete(Path.GetDirectoryName(expected), true);
            }
        }

        [Theory]
        [InlineData("172.16.5.20", "255.255.0.0", "172.16.5.0/24")]
        [InlineData("192.168.1.42", "255.255.255.0", "192.168.1.0/24")]
        [InlineData("10.1.2.3", null, null)]
        public void BuildSubnetLabel_LabelsTheScannedSlash24(string address, string? mask, string? expected)
        {
            Assert.Equal(expected, NetworkScanService.BuildSubnetLabel(
                IPAddress.Parse(address), mask == null ? null : IPAddress.Parse(mask)));
        }

        [Theory]
        [InlineData("en")]
        [InlineData("de")]
        public void BundledManual_HasASectionForEveryHubTopic(string languageCode)
        {
            string html = File.ReadAllText(HubHelpPaths.GetManualPath(languageCode));

            // Both the literal overview id and every HubHelpTopics constant must appear as a
            // section id.
            foreach (string topic in new[] { "overview", HubHelpTopics.Overview, HubHelpTopics.NetworkScan,
                HubHelpTopics.MonitoredPcs, HubHelpTopics.Settings, HubHelpTopics.LanguagePacks, HubHelpTopics.SqlAdmin })
            {
                Assert.Contains("<section id=\"" + topic + "\"", html);
            }
        }
    }
}
