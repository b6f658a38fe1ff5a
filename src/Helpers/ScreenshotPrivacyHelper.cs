/*
 * Covers fixed regions of specific screenshot files with a dark translucent box and a thin border.
 * ApplyIfNeeded picks the region by file name alone, compared case-insensitively. It does nothing
 * for other names, for null input, or while ScreenshotMode is active. Shade converts the
 * fractional coordinates to pixels and draws on the bitmap in place.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace WelneLia.Helpers
{
    internal static class ScreenshotPrivacyHelper
    {
        public static void ApplyIfNeeded(Bitmap bitmap, string outputPath)
        {
            if (bitmap == null || string.IsNullOrWhiteSpace(outputPath))
            {
                return;
            }

            if (ScreenshotMode.IsActive)
            {
                return;
            }

            var name = Path.GetFileName(outputPath);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            switch (name.ToLowerInvariant())
            {
                case "screenshot-task-manager.png":
                    // The arguments are fractions of width and height for left, top, right and
                    // bottom. On a 1920x1080 image this box spans pixels 346 to 1114 across and
                    // 562 to 972 down.
                    Shade(bitmap, 0.18, 0.52, 0.58, 0.9);
                    break;
                case "screenshot-programs.png":
                    Shade(bitmap, 0.28, 0.12, 0.97, 0.88);
                    break;
                case "screenshot-exception-report.png":
                    Shade(bitmap, 0.05, 0.38, 0.94, 0.82);
                    break;
                case "screenshot-compression.png":
                case "screenshot-tools-compression.png":
                    Shade(bitmap, 0.22, 0.22, 0.97, 0.92);
                    break;
                case "screenshot-settings.png":
                    Shade(bitmap, 0.34, 0.18, 0.92, 0.55);
                    break;
                case "screenshot-snmp-monitor.png":
                    Shade(bitmap, 0.24, 0.20, 0.78, 0.72);
                    break;
            }
        }

        private static void Shade(Bitmap bitmap, double x1, double y1, double x2, double y2)
        {
            // Clamping keeps the box inside the bitmap and at least one pixel wide and tall, even
            // for fractions outside 0 to 1.
            var left = Clamp((int)Math.Round(bitmap.Width * x1), 0, bitmap.Width - 1);
            var top = Clamp((int)Math.Round(bitmap.Height * y1), 0, bitmap.Height - 1);
            var right = Clamp((int)Math.Round(bitmap.Width * x2), left + 1, bitmap.Width);
            var bottom = Clamp((int)Math.Round(bitmap.Height * y2), top + 1, bitmap.Height);
            var width = right - left;
            var height = bottom - top;

            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.None;
                using (var brush = new SolidBrush(Color.FromArgb(210, 24, 28, 36)))
                {
                    graphics.FillRectangle(brush, left, top, width, height);
                }
                using (var border = new Pen(Color.FromArgb(80, 90, 110), 1))
                {
                    // The border is drawn one pixel short on each axis so it lies on the outermost
                    // pixels of the filled box.
                    graphics.DrawRectangle(border, left, top, width - 1, height - 1);
                }
            }
        }

        /// <summary>
        /// The lower bound is checked first, so min wins when min exceeds max.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
