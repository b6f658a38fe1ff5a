/*
 * Tests LocalizationService lookups and events, LanguagePackService with the language-pack view
 * model, and a source scan that checks the bundled English and German string tables cover every
 * key. Packs are written as strings.json files in per-language folders under
 * LanguagePackService.PacksFolder and deleted in finally blocks, with the language set back to
 * German, so the process-wide state is left as found. The key scan reads the source tree with
 * regular expressions built from the tables' own key prefixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using WelneLia.Helpers;
using WelneLia.Localization;
using WelneLia.ViewModels;
using Xunit;

namespace WelneLia.Hub.Tests
{
    /// <summary>
    /// The current language and the packs folder are process-wide, so these tests run alone.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public sealed class LocalizationCollection
    {
        /// <summary>
        /// The name ties LocalizationTests to this non-parallel collection.
        /// </summary>
        public const string Name = "Localization";
    }

    [Collection(LocalizationCollection.Name)]
    public class LocalizationTests
    {
        /// <summary>
        /// Returns the pack folder so the caller can delete it.
        /// </summary>
        private static string WritePack(string code, string json)
        {
            var folder = Path.Combine(LanguagePackService.PacksFolder, code);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "strings.json"), json, Encoding.UTF8);
            return folder;
        }

        private static Dictionary<string, string> ReadTable(string path) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(path));

        [Fact]
        public void GetString_TakesCurrentTableThenEnglishThenKey()
        {
            // The French pack holds a single key, so other lookups in French must fall back.
            var pack = WritePack("fr", "{\"Hub.Status.Ready\": \"Prêt\"}");
            var changes = 0;
            EventHandler onChanged = (s, e) => changes++;
            LocalizationService.LanguageChanged += onChanged;
            try
            {
                LocalizationService.Apply(AppLanguage.German);
                // German comes from the bundled table, with no pack written.
                Assert.Equal("Bereit", LocalizationService.GetString("Hub.Status.Ready"));

                LocalizationService.Apply(AppLanguage.French);
                Assert.Equal(AppLanguage.French, LocalizationService.CurrentLanguage);
                Assert.Equal("Prêt", LocalizationService.GetString("Hub.Status.Ready"));
                // The key is missing from the French pack, so the English text is used.
                Assert.Equal("Scan cancelled.", LocalizationService.GetString("Hub.Scan.Cancelled"));
                // An unknown key returns itself.
                Assert.Equal("No.Such.Key", LocalizationService.GetString("No.Such.Key"));
                // Format fills {0} in the English fallback text.
                Assert.Equal("PC-1 refreshed.", Loc.Format("Hub.Status.RefreshedOne", "PC-1"));
                // One LanguageChanged per Apply call in the try block: German, then French.
                Assert.Equal(2, changes);
            }
            finally
            {
                LocalizationService.LanguageChanged -= onChanged;
                // Restores German after unsubscribing, so this last change is not counted.
                LocalizationService.Apply(AppLanguage.German);
                Directory.Delete(pack, true);
            }
        }

        [Fact]
        public void InstalledPack_MakesLanguageAvailable_AndRefreshRaisesPacksChangedOnce()
        {
            var manager = new LanguagePackManagerViewModel();
            // Polish needs a pack; English is available with no pack written.
            Assert.False(LanguagePackService.IsUiLanguageAvailable(AppLanguage.Polish));
            Assert.True(LanguagePackService.IsUiLanguageAvailable(AppLanguage.English));

            var raised = 0;
            EventHandler onChanged = (s, e) => raised++;
            LanguagePackService.PacksChanged += onChanged;
            var pack = WritePack("pl", "{\"Hub.Status.Ready\": \"Gotowe\"}");
            try
            {
                // The second Refresh finds the same packs as the first, so PacksChanged fires only
                // once.
                manager.Refresh();
                manager.Refresh();

                Assert.Equal(1, raised);
                Assert.True(LanguagePackService.IsUiLanguageAvailable(AppLanguage.Polish));
                var polish = manager.Languages.Single(l => l.DisplayName == "Polski");
                // The Polish entry is found by its native name and shows the Installed state text.
                Assert.Equal(Loc.Get("Hub.LanguagePacks.State.Installed"), polish.StateText);
            }
            finally
            {
                LanguagePackService.PacksChanged -= onChanged;
                Directory.Delete(pack, true);
                // Refreshing after the deletion drops Polish again for later tests.
                manager.Refresh();
            }
        }

        /// <summary>
        /// Every text key in the source (string literals and XAML DynamicResource references with a
        /// key prefix of the tables) and every help topic title has a text in both bundled tables,
        /// with the same placeholders.
        /// </summary>
        [Fact]
        public void EveryKeyTheCodeAsksFor_HasTextInBothTables()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the folder that holds
            // src/WelneLia.Hub.csproj; if none is found dir ends as null and the test fails.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "WelneLia.Hub.csproj")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            var src = Path.Combine(dir.FullName, "src");
            var en = ReadTable(Path.Combine(src, "Languages", "en", "strings.json"));
            var de = ReadTable(Path.Combine(src, "Languages", "de", "strings.json"));

            // The first segment of each English key, e.g. Hub from Hub.Status.Ready, escaped and
            // joined with | into one alternation.
            var prefixes = string.Join("|", en.Keys.Select(k => Regex.Escape(k.Split('.')[0])).Distinct());
            // Matches a whole quoted literal that starts with a known prefix and a dot and ends in
            // a word character right before the closing quote, so "Hub.Status.Ready" matches but
            // "Hub." or a longer sentence does not.
            var literal = new Regex("\"((?:" + prefixes + @")\.[\w.\-]*\w)""");
            // In XAML, keys are taken after DynamicResource rather than from quotes.
            var resource = new Regex(@"DynamicResource\s+((?:" + prefixes + @")\.[\w.\-]*\w)");
            // Seeded with the title key for the overview section that the manual test also checks.
            var keys = new HashSet<string> { "Help.Topic.overview" };
            foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories))
            {
                var relative = file.Substring(src.Length);
                // Build output is skipped under either path separator.
                if (relative.Contains("/bin/") || relative.Contains("/obj/") || relative.Contains("\\bin\\") || relative.Contains("\\obj\\"))
                    continue;
                if (file.EndsWith(".cs", StringComparison.Ordinal))
                {
                    // Lines starting with // are skipped, so keys in comments are not required; a
                    // key after code on the same line still counts.
                    foreach (var line in File.ReadLines(file).Where(l => !l.TrimStart().StartsWith("//", StringComparison.Ordinal)))
                        keys.UnionWith(literal.Matches(line).Cast<Match>().Select(m => m.Groups[1].Value));
                }
                else if (file.EndsWith(".xaml", StringComparison.Ordinal))
                {
                    keys.UnionWith(resource.Matches(File.ReadAllText(file)).Cast<Match>().Select(m => m.Groups[1].Value));
                }
            }

            // Every const string in HubHelpTopics needs a Help.Topic.<value> title.
            keys.UnionWith(typeof(HubHelpTopics).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral)
                .Select(f => "Help.Topic." + f.GetValue(null)));

            Assert.Empty(keys.Where(k => !en.ContainsKey(k)));
            Assert.Empty(keys.Where(k => !de.ContainsKey(k)));
            // Captures the index after each {, so {0} and {0:N1} both count as 0.
            var placeholder = new Regex(@"\{(\d+)");
            // The sorted distinct indices, so "{1} of {0}" and "{0} von {1}" both give 0,1: order
            // and repeats may differ between languages, the set may not.
            string Placeholders(string text) =>
                string.Join(",", placeholder.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(p => p));
            // Also checks that every English key exists in German, including keys the scan did not
            // find.
            Assert.Empty(en.Keys.Where(k => !de.ContainsKey(k) || Placeholders(en[k]) != Placeholders(de[k])));
        }
    }
}
