/*
 * Scales a captured bitmap to fit a fixed-size canvas while keeping its aspect ratio, centres it,
 * and makes everything outside it transparent. FitAndPad draws the source onto a new transparent
 * 32-bit ARGB canvas. ClearLetterboxMargins then wipes the margin strips through FillTransparent,
 * and RemovePrintWindowBackdrop makes near-black pixels transparent across the whole canvas. The
 * source is left unchanged, and the caller owns the returned bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WelneLia.Helpers
{
    internal static class ScreenshotCanvasHelper
    {
        public static Bitmap FitAndPad(Bitmap source, int targetWidth, int targetHeight)
        {
            // The smaller ratio wins so the whole source fits. For a 1000x800 source on 1920x1080,
            // scale = min(1.92, 1.35) = 1.35, which gives 1350x1080 content at x = 285, y = 0.
            var scale = Math.Min(targetWidth / (double)source.Width, targetHeight / (double)source.Height);
            var contentWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            var contentHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            var contentX = (targetWidth - contentWidth) / 2;
            var contentY = (targetHeight - contentHeight) / 2;

            var normalized = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(normalized))
            {
                graphics.CompositingMode = CompositingMode.SourceOver;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Transparent);
                graphics.DrawImage(source, contentX, contentY, contentWidth, contentHeight);
            }

            // The margins are overwritten with SourceCopy fills so they end up fully transparent,
            // whatever the bicubic draw spread beyond the content rectangle.
            ClearLetterboxMargins(normalized, contentX, contentY, contentWidth, contentHeight);
            RemovePrintWindowBackdrop(normalized);
            return normalized;
        }

        private static void ClearLetterboxMargins(Bitmap bitmap, int contentX, int contentY, int contentWidth, int contentHeight)
        {
            var right = contentX + contentWidth;
            var bottom = contentY + contentHeight;
            // The top and bottom strips span the full width. The left and right strips cover only
            // the content rows, so no corner is filled twice.
            FillTransparent(bitmap, 0, 0, bitmap.Width, Math.Max(0, contentY));
            FillTransparent(bitmap, 0, bottom, bitmap.Width, Math.Max(0, bitmap.Height - bottom));
            FillTransparent(bitmap, 0, contentY, Math.Max(0, contentX), contentHeight);
            FillTransparent(bitmap, right, contentY, Math.Max(0, bitmap.Width - right), contentHeight);
        }

        private static void FillTransparent(Bitmap bitmap, int x, int y, int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            using (var graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(Color.FromArgb(0, 0, 0, 0)))
            {
                // SourceCopy is required here, because with the default SourceOver a brush of
                // alpha 0 would leave the pixels unchanged.
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.FillRectangle(brush, x, y, width, height);
            }
        }

        private static void RemovePrintWindowBackdrop(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // Format32bppArgb is laid out in memory as B, G, R, A bytes, so each 4-byte step
                // is one pixel. Abs covers a bottom-up, negative stride.
                var byteCount = Math.Abs(data.Stride) * data.Height;
                var argb = new byte[byteCount];
                Marshal.Copy(data.Scan0, argb, 0, byteCount);

                for (var i = 0; i < argb.Length; i += 4)
                {
                    var b = argb[i];
                    var g = argb[i + 1];
                    var r = argb[i + 2];
                    var a = argb[i + 3];
                    if (a == 0)
                    {
                        continue;
                    }

                    // Pure black loses its alpha at any opacity, which also clears opaque black
                    // pixels inside the content.
                    if (r == 0 && g == 0 && b == 0)
                    {
                        argb[i + 3] = 0;
                        continue;
                    }

                    // Partly transparent near-black pixels, with every channel below 25, are
                    // cleared too. For example, (r10, g12, b8, a200) becomes transparent, while
                    // the same colour at a255 is kept.
                    if (a < 255 && r < 25 && g < 25 && b < 25)
                    {
                        argb[i + 3] = 0;
                    }
                }

                Marshal.Copy(argb, 0, data.Scan0, byteCount);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
