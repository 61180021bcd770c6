/*
 * Immutable pair of change ids; Timeline reads To as a log's last committed change.
 */
using ManicTime.Storage;

namespace Shared.Storage.Timelines
{
    public class ChangeIdRange
    {
        public ChangeIdRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public RandomSequence From { get; }

        public RandomSequence To { get; }
    }
}
