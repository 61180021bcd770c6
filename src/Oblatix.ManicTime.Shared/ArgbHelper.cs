/*
 * Packs four bytes into an ARGB integer and creates random fully opaque colors.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public static class ArgbHelper
    {
        public static int GetRandomArgb()
        {
            return ArgbValuesToColor(255, (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256));
        }

        public static int ArgbValuesToColor(byte alpha, byte red, byte green, byte blue)
        {
            // Alpha 255 sets the sign bit, so opaque colors are negative ints: (255, 16, 32, 48)
            // gives 0xFF102030.
            return alpha << 24 | red << 16 | green << 8 | blue;
        }
    }
}
