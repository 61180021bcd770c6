using System;
using System.Collections;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class SystemEnvironment : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public SystemEnvironment(TimeSpan utcOffset)
        {
            _values["UtcOffset"] = utcOffset.ToString();
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
