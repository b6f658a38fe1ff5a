/*
 * Captures windows, screen areas and WPF visuals as bitmaps and writes them as image files.
 * CaptureWindow, CaptureScreenRegion and CaptureVisual all end in SaveNormalized. It fits the
 * image onto a transparent canvas (1920x1080 by default) through ScreenshotCanvasHelper, applies
 * ScreenshotPrivacyHelper shading and saves a PNG. The Bitmap-returning variants hand back the raw
 * capture, which the caller owns and disposes. SaveBitmapToFile writes such a bitmap unchanged as
 * PNG or JPEG. Window captures use PrintWindow, so the window must already have a handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Size = System.Drawing.Size;

namespace WelneLia.Helpers
{
    public static class WindowScreenshotHelper
    {
        public const int TargetWidth = 1920;
        public const int TargetHeight = 1080;
        private const int PwRenderFullContent = 0x2;

        /// <summary>
        /// Mirrors the Win32 RECT layout, and sequential layout lets GetWindowRect fill it
        /// directly. Right and Bottom are exclusive edges, so width is Right - Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, int nFlags);

        /// <summary>
        /// Returns the window's DPI, where 96 means 100% scaling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        public static void CaptureWindow(Window window, string path)
        {
            using (var bitmap = CaptureWindowBitmap(window))
            {
                SaveNormalized(bitmap, path);
            }
        }

        public static Bitmap CaptureWindowBitmap(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException("window");
            }

            // Blocks until a layout pass has run at Render priority. The empty Invoke that follows
            // returns only after queued work at that priority has been processed, so pending
            // rendering reaches the window before it is printed.
            window.Dispatcher.Invoke(delegate
            {
                window.UpdateLayout();
            }, DispatcherPriority.Render);

            window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(delegate { }));

            // Title bar colours and scrollbar templates are reapplied just before printing so the
            // capture shows the current theme.
            WindowThemeHelper.Apply(window);
            ScrollBarThemeHelper.PrepareWindow(window);

            var handle = new WindowInteropHelper(window).Handle;
            // A window that has never been shown has no handle and cannot be printed.
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("Window handle is not available.");
            }

            NativeRect nativeRect;
            // These are the outer bounds in device pixels, including the frame and title bar, and
            // they fix the bitmap size.
            GetWindowRect(handle, out nativeRect);

            var width = nativeRect.Right - nativeRect.Left;
            var height = nativeRect.Bottom - nativeRect.Top;
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException("Window has invalid bounds.");
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bool printed;

            using (var graphics = Graphics.FromImage(bitmap))
            {
                // GetHdc locks the Graphics, so the DC is released in finally before the Graphics
                // is disposed.
                var hdc = graphics.GetHdc();
                try
                {
                    // PW_RENDERFULLCONTENT is needed so composited WPF content is drawn and not
                    // left black.
                    printed = PrintWindow(handle, hdc, PwRenderFullContent);
                }
                finally
                {
                    graphics.ReleaseHdc(hdc);
                }
            }

            // On failure the bitmap is disposed, after its Graphics, before throwing, so nothing
            // leaks.
            if (!printed)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("PrintWindow failed for " + window.GetType().Name);
            }

            return bitmap;
        }

        public static Bitmap CaptureScreenRegionBitmap(Rect deviceRect)
        {
            // deviceRect is in physical screen pixels, such as GetDeviceBounds returns, and
            // fractions are rounded. CopyFromScreen takes whatever is visible there, including
            // windows on top.
            var left = (int)Math.Round(deviceRect.X);
            var top = (int)Math.Round(deviceRect.Y);
            var width = (int)Math.Round(deviceRect.Width);
            var height = (int)Math.Round(deviceRect.Height);
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException("Capture region has invalid bounds.");
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(left, top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
            }

            return bitmap;
        }

        /// <summary>
        /// Writes the bitmap as it is, with no canvas fitting or privacy shading, and creates the
        /// folder first.
        /// </summary>
        public static void SaveBitmapToFile(Bitmap bitmap, string path)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException("bitmap");
            }

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path is required.", "path");
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The extension alone chooses the format: .jpg, .jpeg or .jpe in any case gives JPEG
            // at quality 92, and anything else gives PNG, so "shot.bmp" still holds PNG data.
            if (IsJpegExtension(Path.GetExtension(path)))
            {
                var jpegEncoder = ImageCodecInfo.GetImageEncoders()
                    .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
                if (jpegEncoder == null)
                {
                    throw new InvalidOperationException("JPEG encoder is not available.");
                }

                using (var encoderParameters = new EncoderParameters(1))
                using (var qualityParameter = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L))
                {
                    encoderParameters.Param[0] = qualityParameter;
                    bitmap.Save(path, jpegEncoder, encoderParameters);
                }
                return;
            }

            bitmap.Save(path, ImageFormat.Png);
        }

        private static bool IsJpegExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            var normalized = extension.Trim().ToLowerInvariant();
            return normalized == ".jpg" || normalized == ".jpeg" || normalized == ".jpe";
        }

        public static void CaptureScreenRegion(Rect deviceRect, string path)
        {
            var left = (int)Math.Round(deviceRect.X);
            var top = (int)Math.Round(deviceRect.Y);
            var width = (int)Math.Round(deviceRect.Width);
            var height = (int)Math.Round(deviceRect.Height);
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException("Capture region has invalid bounds.");
            }

            // Takes the same capture as CaptureScreenRegionBitmap, but normalises and saves the
            // bitmap, then disposes it.
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(left, top, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
                SaveNormalized(bitmap, path);
            }
        }

        public static void CaptureVisual(Visual visual, int sourceWidth, int sourceHeight, string path, Brush backdrop = null, int canvasWidth = TargetWidth, int canvasHeight = TargetHeight)
        {
            if (visual == null)
            {
                throw new ArgumentNullException("visual");
            }

            // The visual is rendered at 96 DPI, so sourceWidth and sourceHeight are pixel sizes
            // equal to DIPs. Any part of the visual beyond them is cut off.
            var renderTarget = new RenderTargetBitmap(sourceWidth, sourceHeight, 96, 96, PixelFormats.Pbgra32);
            renderTarget.Render(visual);
            // Without a backdrop, the rendering keeps its transparency. With one, it is drawn over
            // the backdrop's colour. The canvas size here comes from canvasWidth and canvasHeight.
            using (var bitmap = BitmapFromSource(renderTarget))
            using (var output = backdrop == null
                ? bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb)
                : CreateBackedBitmap(bitmap, backdrop, sourceWidth, sourceHeight))
            {
                SaveNormalized(output, path, canvasWidth, canvasHeight);
            }
        }

        /// <summary>
        /// Returns the window's outer rectangle in device pixels, made taller by extraHeightDip
        /// converted with the window's DPI. At 144 DPI the scale is 1.5, so 40 DIPs add 60 pixels.
        /// </summary>
        public static Rect GetDeviceBounds(Window window, double extraHeightDip = 0)
        {
            var handle = new WindowInteropHelper(window).Handle;
            NativeRect rect;
            GetWindowRect(handle, out rect);

            var scale = handle == IntPtr.Zero ? 1.0 : GetDpiForWindow(handle) / 96.0;
            var extraHeight = (int)Math.Round(extraHeightDip * scale);
            return new Rect(
                rect.Left,
                rect.Top,
                rect.Right - rect.Left,
                rect.Bottom - rect.Top + extraHeight);
        }

        private static Bitmap CreateBackedBitmap(Bitmap foreground, Brush backdrop, int width, int height)
        {
            // The canvas has the requested size and the foreground is centred. If the foreground
            // is larger, its offset stays 0 and the excess is clipped at the right and bottom.
            var canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(canvas))
            {
                graphics.Clear(MediaBrushToColor(backdrop));
                var left = Math.Max(0, (width - foreground.Width) / 2);
                var top = Math.Max(0, (height - foreground.Height) / 2);
                graphics.DrawImage(foreground, left, top);
            }
            return canvas;
        }

        private static void SaveNormalized(Bitmap source, string path, int targetWidth = TargetWidth, int targetHeight = TargetHeight)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // Shading runs on the normalised canvas, so its fractional regions refer to the fixed
            // canvas size. The file is always PNG, whatever its extension.
            using (var normalized = ScreenshotCanvasHelper.FitAndPad(source, targetWidth, targetHeight))
            {
                ScreenshotPrivacyHelper.ApplyIfNeeded(normalized, path);
                normalized.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Round-trips through PNG into a stream so the GDI+ bitmap gets the WPF pixels. A bitmap
        /// read from a stream needs it for its whole life, so a copy is returned before the stream
        /// is disposed.
        /// </summary>
        private static Bitmap BitmapFromSource(BitmapSource source)
        {
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(source));
                encoder.Save(stream);
                stream.Position = 0;
                using (var decoded = new Bitmap(stream))
                {
                    return new Bitmap(decoded);
                }
            }
        }

        private static Color MediaBrushToColor(Brush brush)
        {
            var solidBrush = brush as SolidColorBrush;
            if (solidBrush != null)
            {
                // Alpha is carried over, so a translucent solid brush gives a translucent
                // backdrop.
                return Color.FromArgb(solidBrush.Color.A, solidBrush.Color.R, solidBrush.Color.G, solidBrush.Color.B);
            }

            // Gradient, image and other non-solid brushes fall back to this fixed opaque colour.
            return Color.FromArgb(255, 15, 17, 23);
        }
    }
}
