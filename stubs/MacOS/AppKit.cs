// Stand-in for the macOS AppKit framework (Xamarin.Mac bindings): only the members the Mac tracker calls.
// Images are decoded with SkiaSharp; AsTiff hands on the decoded bitmap as PNG, the format this stand-in reads back.
using System;
using System.Runtime.InteropServices;
using Foundation;
using SkiaSharp;

namespace AppKit
{
    /// <summary>
    /// Unlike AppKit, where the returned color also carries the pixel's alpha, this stub drops the
    /// pixel's alpha and builds an opaque color.
    /// </summary>
    public class NSImage : IDisposable
    {
        private readonly SKBitmap _bitmap;

        public NSImage(NSData data)
        {
            _bitmap = SKBitmap.Decode(data.Bytes)
                ?? throw new Exception("Could not initialize an instance of the type 'AppKit.NSImage': the native 'initWithData:' method returned nil.");
        }

        public NSData AsTiff()
        {
            return NSData.FromArray(_bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }

    public class NSBitmapImageRep : IDisposable
    {
        private readonly SKBitmap _bitmap;

        private NSBitmapImageRep(SKBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public nint PixelsWide => _bitmap.Width;

        public nint PixelsHigh => _bitmap.Height;

        public static NSBitmapImageRep ImageRepFromData(NSData data)
        {
            var bitmap = SKBitmap.Decode(data.Bytes);
            return bitmap == null ? null : new NSBitmapImageRep(bitmap);
        }

        public NSColor ColorAt(nint x, nint y)
        {
            var pixel = _bitmap.GetPixel((int)x, (int)y);
            return new NSColor(pixel.Red / 255f, pixel.Green / 255f, pixel.Blue / 255f);
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }

    public class NSColor
    {
        internal NSColor(float red, float green, float blue)
        {
            RedComponent = red;
            GreenComponent = green;
            BlueComponent = blue;

            var max = Math.Max(red, Math.Max(green, blue));
            var delta = max - Math.Min(red, Math.Min(green, blue));
            BrightnessComponent = max;
            SaturationComponent = max == 0 ? 0 : delta / max;
            var hue = delta == 0 ? 0
                : max == red ? (green - blue) / delta
                : max == green ? 2 + (blue - red) / delta
                : 4 + (red - green) / delta;
            HueComponent = (hue < 0 ? hue + 6 : hue) / 6;
        }

        public NFloat RedComponent { get; }

        public NFloat GreenComponent { get; }

        public NFloat BlueComponent { get; }

        public NFloat HueComponent { get; }

        public NFloat SaturationComponent { get; }

        public NFloat BrightnessComponent { get; }

        /// <summary>
        /// The alpha argument is ignored here and the color has no alpha component, unlike AppKit,
        /// whose hue, saturation, brightness and alpha constructor keeps it.
        /// </summary>
        public static NSColor FromHsba(NFloat hue, NFloat saturation, NFloat brightness, NFloat alpha)
        {
            var h = (float)hue * 6 % 6;
            var v = (float)brightness;
            var c = v * (float)saturation;
            var x = c * (1 - Math.Abs(h % 2 - 1));
            var m = v - c;
            var (r, g, b) = (int)h switch
            {
                0 => (c, x, 0f),
                1 => (x, c, 0f),
                2 => (0f, c, x),
                3 => (0f, x, c),
                4 => (x, 0f, c),
                _ => (c, 0f, x)
            };
            return new NSColor(r + m, g + m, b + m);
        }
    }
}
