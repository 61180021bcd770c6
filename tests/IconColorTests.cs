/*
 * Checks IconColorHelper.GetAverageColorFromIconHSV against small synthetic icons. CreateIcon
 * paints an 8×8 PNG from a main color, a second color and gray. AssertColor unpacks the returned
 * ARGB int, requires it to be opaque, and compares each channel with a tolerance of one. The tests
 * cover which hue wins, which shade of that hue is returned, the color being remembered for a
 * path, and fallbacks for icons that are missing, unreadable or without saturation.
 */
using System;
using ManicTimeTracker.Mac;
using SkiaSharp;
using Xunit;

namespace ManicTimeTests
{
    public class IconColorTests
    {
        private static byte[] CreateIcon(SKColor main, int mainPixels, SKColor other)
        {
            using (var bitmap = new SKBitmap(8, 8))
            {
                for (var i = 0; i < 64; i++)
                {
                    // Pixels are filled row by row. The first mainPixels indexes get main, and the
                    // rest alternate between other on even indexes and gray on odd ones. With
                    // mainPixels 40, that gives 40 main, 12 other and 12 gray pixels.
                    bitmap.SetPixel(i % 8, i / 8, i < mainPixels ? main : i % 2 == 0 ? other : SKColors.Gray);
                }
                return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
        }

        private static void AssertColor(SKColor expected, int argb)
        {
            Assert.Equal(255, (argb >> 24) & 255);
            // The tolerance of one per channel allows for rounding when the color goes through
            // hue, saturation and brightness and back to bytes.
            Assert.InRange((argb >> 16) & 255, expected.Red - 1, expected.Red + 1);
            Assert.InRange((argb >> 8) & 255, expected.Green - 1, expected.Green + 1);
            Assert.InRange(argb & 255, expected.Blue - 1, expected.Blue + 1);
        }

        [Fact]
        public void MostFrequentSaturatedHueIsTheIconColorAndIsRemembered()
        {
            // A new GUID path keeps colors remembered by earlier tests or runs from affecting this
            // one.
            var path = "/Applications/" + Guid.NewGuid() + ".app";
            var red = new SKColor(200, 40, 40);

            // Red covers 40 pixels and the blue only 12, so red is expected. Gray has no
            // saturation.
            AssertColor(red, IconColorHelper.GetAverageColorFromIconHSV(path, CreateIcon(red, 40, new SKColor(30, 60, 220))));
            // The same path in upper case, now with an all-green icon, still gives red. The first
            // result is kept for the path, and the lookup ignores case.
            AssertColor(red, IconColorHelper.GetAverageColorFromIconHSV(path.ToUpperInvariant(), CreateIcon(SKColors.Green, 64, SKColors.Green)));
        }

        [Fact]
        public void HighestSaturationAndBrightnessOfTheHueAreTaken()
        {
            var icon = CreateIcon(new SKColor(100, 50, 50), 40, new SKColor(200, 100, 100));
            // Both colors have hue 0 and saturation 0.5. The dull one covers 40 pixels and the
            // bright one 12. The bright one, (200, 100, 100), with brightness 200/255 against
            // 100/255, is the expected result.
            AssertColor(new SKColor(200, 100, 100), IconColorHelper.GetAverageColorFromIconHSV("/Applications/" + Guid.NewGuid(), icon));
        }

        [Fact]
        public void IconsWithoutSaturatedPixelsOrUnreadableGiveAColor()
        {
            var path = "/Applications/" + Guid.NewGuid();
            Assert.Equal(255, (IconColorHelper.GetAverageColorFromIconHSV(path, null) >> 24) & 255);
            Assert.Equal(255, (IconColorHelper.GetAverageColorFromIconHSV(path, new byte[] { 1, 2, 3 }) >> 24) & 255);
            // Gray and white have zero saturation, so no hue can be found. Only an opaque color is
            // required.
            Assert.Equal(255, (IconColorHelper.GetAverageColorFromIconHSV(path, CreateIcon(SKColors.Gray, 64, SKColors.White)) >> 24) & 255);
            var red = new SKColor(200, 40, 40);
            // The same path is used after the three fallbacks, and a red icon still gives red. So
            // a fallback color does not stick to the path the way the found hue does in the first
            // test.
            AssertColor(red, IconColorHelper.GetAverageColorFromIconHSV(path, CreateIcon(red, 64, red)));
        }
    }
}
