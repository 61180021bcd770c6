/*
 * Formats an ARGB integer as "#RRGGBB" and drops alpha, so 0x7F102030 gives "#102030".
 */
namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static string ToRgbString(int argb)
        {
            return $"#{argb & 0xFFFFFF:X6}";
        }
    }
}
