/*
 * Turns a manual HTML file on disk into dark-themed HTML returned as a string. Render reads the
 * file and swaps its stylesheet link or first style block for a stylesheet built from the current
 * theme colors. It then rewrites the overview nav into a styled div card, adds a screenshot figure
 * under each known section heading, and adds a scroll-to-topic script and a color-scheme meta tag.
 * Results are cached per manual path, language folder and topic in a small dictionary shared by
 * all callers under one lock; ClearRenderCache empties it, and the cache never looks at the file's
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using WelneLia.Localization;

namespace WelneLia.Helpers
{
    internal static class HelpManualRenderer
    {
        private const string OverviewOpenTag = "<nav id=\"overview\">";
        private const string OverviewCloseTag = "</nav>";

        private static readonly object RenderCacheLock = new object();
        /// <summary>
        /// Maps the key from BuildRenderCacheKey to finished HTML; all reads and writes go through
        /// RenderCacheLock.
        /// </summary>
        private static readonly Dictionary<string, string> RenderCache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// When the cache already holds 24 entries, Render clears it entirely before storing the
        /// new one, so the 25th distinct key leaves a cache of one entry.
        /// </summary>
        private const int RenderCacheMaxEntries = 24;

        /// <summary>
        /// A lazy match with Singleline, so it spans lines and stops at the first closing style
        /// tag; Render replaces only the first match.
        /// </summary>
        private static readonly Regex StyleBlockRegex = new Regex(
            "<style[^>]*>.*?</style>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches only a self-closing link tag with rel written before href. Any other attribute
        /// order or any extra attribute is not found, and Render then falls back to
        /// StyleBlockRegex.
        /// </summary>
        private static readonly Regex HelpCssLinkRegex = new Regex(
            @"<link\s+rel=""stylesheet""\s+href=""../help-manual\.css""\s*/>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Maps a section id to an image file name in the images folder beside the manual; ids
        /// match case-insensitively and several sections reuse one image.
        /// </summary>
        private static readonly Dictionary<string, string> SectionScreenshotFiles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "main-dashboard", "screenshot-dashboard.png" },
                { "main-programs", "screenshot-programs.png" },
                { "main-settings", "screenshot-settings.png" },
                { "history", "screenshot-history.png" },
                { "history-reading-detail", "screenshot-history-reading-detail.png" },
                { "alert-detail", "screenshot-alert-detail.png" },
                { "open-source", "screenshot-settings.png" },
                { "sql-admin", "screenshot-sql-admin.png" },
                { "sql-automation", "screenshot-automation.png" },
                { "tools", "screenshot-tools-thresholds.png" },
                { "tools-thresholds", "screenshot-tools-thresholds.png" },
                { "tools-alert-history", "screenshot-tools-alert-history.png" },
                { "tools-system", "screenshot-tools-system.png" },
                { "tools-storage", "screenshot-tools-storage.png" },
                { "tools-fan-control", "screenshot-tools-fan-control.png" },
                { "tools-cpu-info", "screenshot-tools-cpu-info.png" },
                { "tools-gpu-info", "screenshot-tools-gpu-info.png" },
                { "tools-benchmark", "screenshot-tools-benchmark.png" },
                { "tools-compression", "screenshot-tools-compression.png" },
                { "tools-logs", "screenshot-tools-logs.png" },
                { "task-manager", "screenshot-task-manager.png" },
                { "system-report", "screenshot-system-report.png" },
                { "benchmark-run-detail", "screenshot-benchmark-run-detail.png" },
                { "threshold-edit", "screenshot-threshold-edit.png" },
                { "exception-report", "screenshot-exception-report.png" },
                { "game-overlay", "screenshot-overlay.png" }
            };

        /// <summary>
        /// Captures a section whose id is its first attribute, through the end of its first h2; the
        /// lazy [\s\S]*? crosses line breaks without Singleline. The whole match is the opening tag
        /// plus heading, so appending to it places the figure right after the h2.
        /// </summary>
        private static readonly Regex SectionHeadingRegex = new Regex(
            "(<section\\s+id=\"(?<id>[^\"]+)\"[^>]*>\\s*<h2>[\\s\\S]*?</h2>)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string Render(string manualFilePath, string topicId)
        {
            if (string.IsNullOrWhiteSpace(manualFilePath))
                throw new ArgumentException("Manual path is required.", nameof(manualFilePath));

            // The key includes neither the file's contents nor the theme colors, so an edited
            // manual or a new theme is only seen after ClearRenderCache.
            var cacheKey = BuildRenderCacheKey(manualFilePath, topicId);
            lock (RenderCacheLock)
            {
                if (RenderCache.TryGetValue(cacheKey, out var cached))
                    return cached;
            }

            // Rendering runs outside the lock, so two callers missing the same key can both
            // render; the later store replaces the earlier one.
            var palette = HelpThemePalette.Create();
            // A missing or unreadable manual throws here, and nothing is cached.
            var html = File.ReadAllText(manualFilePath, Encoding.UTF8);
            var styleBlock = "<style>\r\n" + palette.BuildStylesheet() + "\r\n</style>";
            // The link tag is preferred; only without it is the first existing style block
            // overwritten, and a manual with neither gets no generated stylesheet.
            if (HelpCssLinkRegex.IsMatch(html))
                html = HelpCssLinkRegex.Replace(html, styleBlock, 1);
            else
                html = StyleBlockRegex.Replace(html, styleBlock, 1);
            html = ConvertOverviewNavToThemedCard(html, palette);
            html = InjectSectionFigures(html, manualFilePath);
            if (!string.IsNullOrWhiteSpace(topicId))
                html = InjectScrollScript(html, topicId);

            // The color-scheme check searches the whole document, including the stylesheet and
            // script inserted above.
            html = InjectColorSchemeMeta(html);

            lock (RenderCacheLock)
            {
                if (RenderCache.Count >= RenderCacheMaxEntries)
                    RenderCache.Clear();

                RenderCache[cacheKey] = html;
            }

            return html;
        }

        /// <summary>
        /// HelpService calls this on theme and language changes, so the next Render rebuilds with
        /// the new colors and manual.
        /// </summary>
        public static void ClearRenderCache()
        {
            lock (RenderCacheLock)
            {
                RenderCache.Clear();
            }
        }

        private static string BuildRenderCacheKey(string manualFilePath, string topicId)
        {
            var language = LocalizationService.GetLanguageFolder();
            var topic = string.IsNullOrWhiteSpace(topicId) ? "overview" : topicId;
            // For example, topic "tools" gives path|language|dark|scroll|tools, where the dark and
            // scroll parts are fixed; a blank topic is keyed as "overview".
            return manualFilePath + "|" + language + "|dark|scroll|" + topic;
        }

        /// <summary>
        /// Holds the theme colors as #RRGGBB strings for the stylesheet and the overview card's
        /// inline style.
        /// </summary>
        private sealed class HelpThemePalette
        {
            public string PageBackground { get; private set; }
            public string OverviewBackground { get; private set; }
            public string OverviewBorder { get; private set; }
            public string SectionBackground { get; private set; }
            public string SectionBorder { get; private set; }
            public string Text { get; private set; }
            public string Heading { get; private set; }
            public string CodeBackground { get; private set; }
            public string Link { get; private set; }
            public string LinkVisited { get; private set; }
            public string NoteBackground { get; private set; }
            public string NoteBorder { get; private set; }

            /// <summary>
            /// Repeats the card rules as an inline style so the card keeps its colors even when the
            /// manual had no link or style block to replace.
            /// </summary>
            public string OverviewInlineStyle
            {
                get
                {
                    return "background-color:" + OverviewBackground + ";"
                        + "color:" + Text + ";"
                        + "border:1px solid " + OverviewBorder + ";"
                        + "border-radius:8px;"
                        + "padding:16px 20px;"
                        + "margin-bottom:28px;"
                        + "display:block;";
                }
            }

            /// <summary>
            /// Always builds the dark palette.
            /// </summary>
            public static HelpThemePalette Create()
            {
                var palette = new HelpThemePalette();
                palette.ApplyDark();
                return palette;
            }

            private void ApplyDark()
            {
                // Each color comes from a theme resource key with a hex fallback passed along.
                // Body text is fixed white, and several roles reuse another role's value.
                PageBackground = ToCssColor(ThemeColors.GetColor("BackgroundBrush", ColorFromHex("#0F1117")));
                OverviewBackground = ToCssColor(ThemeColors.GetColor("SurfaceBrush", ColorFromHex("#181B24")));
                OverviewBorder = ToCssColor(ThemeColors.GetColor("CardBorderBrush", ColorFromHex("#2A3040")));
                SectionBackground = OverviewBackground;
                SectionBorder = ToCssColor(ThemeColors.GetColor("ControlBorderBrush", ColorFromHex("#343B4D")));
                Text = "#FFFFFF";
                Heading = Text;
                CodeBackground = ToCssColor(ThemeColors.GetColor("SurfaceAltBrush", ColorFromHex("#212530")));
                Link = ToCssColor(ThemeColors.GetColor("AccentBrush", ColorFromHex("#5B9AFF")));
                LinkVisited = ToCssColor(ThemeColors.GetColor("AccentHoverBrush", ColorFromHex("#9EB9FF")));
                NoteBackground = ToCssColor(ThemeColors.GetColor("HighlightBrush", ColorFromHex("#243047")));
                NoteBorder = Link;
            }

            public string BuildStylesheet()
            {
                var builder = new StringBuilder();
                // Layout rules without colors come first; the doubled quotes in this verbatim
                // string produce single quotes in the CSS.
                builder.AppendLine(@"
body { font-family: Segoe UI, Arial, sans-serif; margin: 0; padding: 24px 32px 48px; line-height: 1.55; }
.help-overview-card, #overview { border-radius: 8px; padding: 16px 20px; margin-bottom: 28px; display: block; }
.help-overview-card a, #overview a { text-decoration: none; display: block; margin: 4px 0; }
section { border-radius: 8px; padding: 20px 24px; margin-bottom: 24px; border-width: 1px; border-style: solid; }
h1 { font-size: 22px; margin-top: 0; }
h2 { font-size: 18px; margin-top: 0; border-bottom-width: 1px; border-bottom-style: solid; padding-bottom: 8px; }
h3 { font-size: 14px; margin-top: 18px; }
ul, ol { margin: 8px 0 8px 22px; }
li { margin: 4px 0; }
code, kbd { padding: 1px 6px; border-radius: 4px; font-family: Consolas, monospace; font-size: 12px; }
.note { border-left-width: 4px; border-left-style: solid; padding: 10px 14px; margin: 12px 0; }
.warn { border-left-width: 4px; border-left-style: solid; padding: 10px 14px; margin: 12px 0; }
.tip { border-left-width: 4px; border-left-style: solid; padding: 10px 14px; margin: 12px 0; }
.effect { opacity: 0.92; }
details.help-example {
  border-width: 1px; border-style: solid; border-radius: 8px;
  padding: 10px 14px 12px; margin: 14px 0;
}
details.help-example summary {
  cursor: pointer; font-weight: 600; list-style: none; outline: none;
}
details.help-example summary::-webkit-details-marker { display: none; }
details.help-example summary::before {
  content: ""\25B8 ""; display: inline-block; width: 1em;
}
details.help-example[open] summary::before { content: ""\25BE ""; }
details.help-example .help-example-body { margin-top: 10px; }
");

                // Color rules carry !important so they win over colors set in the manual's own
                // rules and in non-important inline styles.
                builder.AppendLine("html, body { background: " + PageBackground + " !important; color: " + Text + " !important; }");
                builder.AppendLine(".help-overview-card, #overview {");
                builder.AppendLine("  background-color: " + OverviewBackground + " !important;");
                builder.AppendLine("  background: " + OverviewBackground + " !important;");
                builder.AppendLine("  border: 1px solid " + OverviewBorder + " !important;");
                builder.AppendLine("  color: " + Text + " !important;");
                builder.AppendLine("}");
                builder.AppendLine(".help-overview-card p, .help-overview-card li, .help-overview-card strong,");
                builder.AppendLine("#overview p, #overview li, #overview strong { color: " + Text + " !important; }");
                builder.AppendLine(".help-overview-card h1, .help-overview-card h2, .help-overview-card h3,");
                builder.AppendLine("#overview h1, #overview h2, #overview h3 { color: " + Heading + " !important; }");
                builder.AppendLine(".help-overview-card a, #overview a { color: " + Link + " !important; }");
                builder.AppendLine("section, article, aside, p, li, td, th, span, label, dt, dd, em, i, small {");
                builder.AppendLine("  color: " + Text + " !important;");
                builder.AppendLine("}");
                builder.AppendLine("section {");
                builder.AppendLine("  background-color: " + SectionBackground + " !important;");
                builder.AppendLine("  background: " + SectionBackground + " !important;");
                builder.AppendLine("  border-color: " + SectionBorder + " !important;");
                builder.AppendLine("}");
                builder.AppendLine("h1, h2, h3, h4, h5, h6, strong, b {");
                builder.AppendLine("  color: " + Heading + " !important;");
                builder.AppendLine("  border-color: " + SectionBorder + " !important;");
                builder.AppendLine("}");
                builder.AppendLine("a, a:link, a:active { color: " + Link + " !important; }");
                builder.AppendLine("a:visited { color: " + LinkVisited + " !important; }");
                builder.AppendLine("code, kbd, pre {");
                builder.AppendLine("  background: " + CodeBackground + " !important;");
                builder.AppendLine("  color: " + Text + " !important;");
                builder.AppendLine("}");
                builder.AppendLine(".note {");
                builder.AppendLine("  background: " + NoteBackground + " !important;");
                builder.AppendLine("  border-left-color: " + NoteBorder + " !important;");
                builder.AppendLine("  color: " + Text + " !important;");
                builder.AppendLine("}");
                builder.AppendLine("details.help-example {");
                builder.AppendLine("  background: " + CodeBackground + " !important;");
                builder.AppendLine("  border-color: " + SectionBorder + " !important;");
                builder.AppendLine("  color: " + Text + " !important;");
                builder.AppendLine("}");
                builder.AppendLine("details.help-example summary { color: " + Link + " !important; }");
                builder.AppendLine(WebContentThemeStyles.BuildScrollbarRules());

                return builder.ToString();
            }
        }

        private static string ToCssColor(Color color)
        {
            // Alpha is dropped; for example, Color.FromRgb(15, 17, 23) gives "#0F1117".
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static Color ColorFromHex(string hex)
        {
            // Expects six hex digits after any leading '#' signs: "#0F1117" yields bytes 0x0F =
            // 15, 0x11 = 17 and 0x17 = 23, and fewer digits make Substring throw.
            hex = hex.TrimStart('#');
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        private static string ConvertOverviewNavToThemedCard(string html, HelpThemePalette palette)
        {
            // The card keeps id="overview" so the #overview stylesheet rules still match it.
            var cardTag = "<div id=\"overview\" class=\"help-overview-card\" style=\"" + palette.OverviewInlineStyle + "\">";

            if (html.Contains(OverviewOpenTag))
            {
                // String.Replace swaps every double-quoted occurrence, case-sensitively; the
                // single-quoted spelling is only tried when none is found.
                html = html.Replace(OverviewOpenTag, cardTag);
            }
            else
            {
                html = html.Replace("<nav id='overview'>", cardTag);
            }

            // Only the first closing nav after the card is rewritten, and none without a card.
            var cardIndex = html.IndexOf(cardTag, StringComparison.Ordinal);
            var closeIndex = cardIndex < 0 ? -1 : html.IndexOf(OverviewCloseTag, cardIndex, StringComparison.OrdinalIgnoreCase);
            if (closeIndex >= 0)
            {
                // For example, <nav id="overview"><a>A</a></nav> becomes the card div wrapping
                // <a>A</a>, followed by a closing </div>.
                html = html.Substring(0, closeIndex) + "</div>" + html.Substring(closeIndex + OverviewCloseTag.Length);
            }

            return html;
        }

        private static string InjectColorSchemeMeta(string html)
        {
            // Any occurrence of the word, even in body text, skips the insert.
            if (html.IndexOf("color-scheme", StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            var headStart = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headStart < 0)
                return html;

            // Inserts right after the '>' of the first tag starting with <head; with no such tag
            // the HTML is returned unchanged.
            var headClose = html.IndexOf('>', headStart);
            if (headClose < 0)
                return html;

            return html.Insert(headClose + 1, "\r\n<meta name=\"color-scheme\" content=\"dark\" />");
        }

        private static string InjectScrollScript(string html, string topicId)
        {
            // Backslashes are doubled before quotes are escaped so the added backslashes are not
            // doubled again; for example, a'b becomes a\'b inside the JavaScript string.
            var escapedTopic = topicId.Replace("\\", "\\\\").Replace("'", "\\'");
            var script = "<script type=\"text/javascript\">"
                + "function welneliaScrollToTopic(){"
                + "var e=document.getElementById('" + escapedTopic + "');"
                + "if(e)e.scrollIntoView(true);"
                + "}"
                + "if(document.readyState==='complete')welneliaScrollToTopic();else window.onload=welneliaScrollToTopic;"
                + "</script>";

            // The script goes before the last closing body tag, or at the very end when there is
            // none.
            var bodyClose = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (bodyClose >= 0)
                return html.Insert(bodyClose, script);

            return html + script;
        }

        private static string InjectSectionFigures(string html, string manualFilePath)
        {
            var manualDir = Path.GetDirectoryName(manualFilePath) ?? ".";
            var imagesDir = Path.Combine(manualDir, "images");
            // Without an images folder beside the manual, no figures are added.
            if (!Directory.Exists(imagesDir))
                return html;

            return SectionHeadingRegex.Replace(html, delegate(Match match)
            {
                var sectionId = match.Groups["id"].Value;
                // Sections with no mapped image, or whose image file is missing, keep their
                // heading unchanged.
                if (!SectionScreenshotFiles.TryGetValue(sectionId, out var imageName))
                    return match.Value;

                var imagePath = Path.Combine(imagesDir, imageName);
                if (!File.Exists(imagePath))
                    return match.Value;

                var imageUri = new Uri(imagePath).AbsoluteUri;
                var figure = "<figure class=\"help-shot\"><img src=\"" + imageUri
                    + "\" alt=\"\" style=\"max-width:100%;height:auto;border-radius:8px;margin:12px 0 16px;display:block\"/></figure>";
                // Placing the figure after the heading shows it before the section's body.
                return match.Value + figure;
            });
        }
    }
}
