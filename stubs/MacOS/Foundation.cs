// Stand-in for the macOS Foundation framework (Xamarin.Mac bindings): only the members the Mac tracker calls.
using System;

namespace Foundation
{
    public class NSData : IDisposable
    {
        private NSData(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public static NSData FromArray(byte[] bytes)
        {
            return new NSData(bytes);
        }

        public void Dispose()
        {
        }
    }

    public class NSAutoreleasePool : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
