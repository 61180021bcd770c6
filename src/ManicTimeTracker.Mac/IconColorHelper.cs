/*
 * Picks one opaque ARGB color for an application from its icon bytes and caches it under the
 * lower-cased path. The icon is decoded to a bitmap, and the saturated pixels are grouped by hue.
 * The most common hue is then rebuilt into a color using the highest saturation and brightness
 * seen for that hue. A missing icon, an icon with no saturated pixels, or a decoding error falls
 * back to a random color. That fallback is not cached, so those paths are recomputed on the next
 * call.
 */
using Foundation;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using AppKit;
using System.Linq;
using System;
using System.Collections.Generic;

namespace ManicTimeTracker.Mac
{
    public class IconColorHelper
    {
        /// <summary>
        /// applicationPath must be non-null, because the cache lookup lower-cases it before the try
        /// block is entered.
        /// </summary>
        public static int GetAverageColorFromIconHSV(string applicationPath, byte[] iconData)
        {
            if (iconData == null)
            {
                return ArgbHelper.GetRandomArgb();
            }

            // The cache is consulted only after the null-icon test, so a missing icon yields a
            // random color even for an already cached path.
            int? cachedIconColor = GetFromCache(applicationPath);
            if (cachedIconColor != null)
            {
                return cachedIconColor.Value;
            }

            // All three dictionaries share the same quantized hue key: the counts decide which hue
            // wins, and the other two keep per-hue maxima.
            Dictionary<int, int> hueToColorDictionary = new Dictionary<int, int>();
            Dictionary<int, float> hueToBrightness = new Dictionary<int, float>();
            Dictionary<int, float> hueToSaturation = new Dictionary<int, float>();

            try
            {
                using (var pool = new NSAutoreleasePool())
                {
                    using (var iconNsData = NSData.FromArray(iconData))
                    using (var nsImage = new NSImage(iconNsData))
                    using (var data = nsImage.AsTiff())
                    {
                        // If the cast fails, imageRep is null and the resulting exception is
                        // caught below, which logs it and yields a random color.
                        using (var imageRep = NSBitmapImageRep.ImageRepFromData(data) as NSBitmapImageRep)
                        {
                            for (nint widthIndex = 0; widthIndex < imageRep.PixelsWide; widthIndex++)
                            {
                                for (nint heightIndex = 0; heightIndex < imageRep.PixelsHigh; heightIndex++)
                                {
                                    var pixelColor = imageRep.ColorAt(widthIndex, heightIndex);

                                    // Pixels at or below this saturation, such as grays, whites
                                    // and blacks, are skipped so they cannot dominate the hue
                                    // count.
                                    if (pixelColor.SaturationComponent > (nfloat)0.27450982f)
                                    {
                                        // Hue in 0..1 is scaled to integer buckets, so hue 0.5
                                        // becomes bucket 32768, and the later division by 65536f
                                        // maps it back to 0.5.
                                        var hue = (int)Math.Round(pixelColor.HueComponent * 65536);

                                        hueToColorDictionary[hue] = hueToColorDictionary.ContainsKey(hue) ? hueToColorDictionary[hue] + 1 : 1;
                                        if (!hueToSaturation.ContainsKey(hue) || hueToSaturation[hue] < pixelColor.SaturationComponent)
                                        {
                                            hueToSaturation[hue] = (float)pixelColor.SaturationComponent;
                                        }

                                        if (!hueToBrightness.ContainsKey(hue) || hueToBrightness[hue] < pixelColor.BrightnessComponent)
                                        {
                                            hueToBrightness[hue] = (float)pixelColor.BrightnessComponent;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (!hueToColorDictionary.Any())
                {
                    return ArgbHelper.GetRandomArgb();
                }

                // The hue bucket with the most pixels wins; on a tie, whichever entry enumerates
                // first is taken.
                var colorByBiggestCount = hueToColorDictionary.OrderByDescending(h => h.Value).First();

                var saturation = hueToSaturation[colorByBiggestCount.Key];
                var brightness = hueToBrightness[colorByBiggestCount.Key];

                var color = NSColor.FromHsba(colorByBiggestCount.Key / 65536f, saturation, brightness, 1f);
                var color32 = ArgbHelper.ArgbValuesToColor(
                        255,
                        Convert.ToByte(color.RedComponent * 255),
                        Convert.ToByte(color.GreenComponent * 255),
                        Convert.ToByte(color.BlueComponent * 255)
                    );
                // Only successfully derived colors are stored, under the same lower-cased key that
                // GetFromCache looks up.
                _applicationsColorCache[applicationPath.ToLower()] = color32;
                return color32;
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return ArgbHelper.GetRandomArgb();
            }
        }

        private static int? GetFromCache(string applicationPath)
        {
            var appPath = applicationPath.ToLower();
            if (_applicationsColorCache.ContainsKey(appPath))
            {
                return _applicationsColorCache[appPath];
            }

            return null;
        }

        private static Dictionary<string, int> _applicationsColorCache = new Dictionary<string, int>();

    }
}
