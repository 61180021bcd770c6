/*
 * Holds several timeline locks together with the timelines read under them; disposing releases
 * every lock in array order.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class MultiTimelineLock : IDisposable
    {
        private readonly IDisposable[] _locks;

        public MultiTimelineLock(IDisposable[] locks, Timeline[] timelines)
        {
            _locks = locks;
            Timelines = timelines;
        }

        public Timeline[] Timelines { get; }

        public void Dispose()
        {
            Array.ForEach(_locks, l => l.Dispose());
        }
    }
}
