/*
 * Yields an inclusive integer range: Through(3, 5) gives 3, 4, 5, and Through(5, 4) gives nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class ArrayExtensions
    {
        public static IEnumerable<int> Through(int from, int to)
        {
            return Enumerable.Range(from, to - from + 1);
        }
    }
}
